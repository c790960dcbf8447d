using Silver.Configuration;

namespace Silver.Application;

// Translates terms into one language from a solution's translations.
public class TranslationProvider : ITranslationProvider
{
    public TranslationProvider(TranslationsCache translationsCache, string language, ConfigurationStore configurationStore)
    {
        TranslationsCache = translationsCache;
        Language = language;
        ConfigurationStore = configurationStore;
    }

    public TranslationsCache TranslationsCache { get; }

    public string Language { get; }

    public ConfigurationStore ConfigurationStore { get; }

    // The term itself when it has no text in the language; debugMode marks such terms with brackets, showTermId
    // adds the term's id to a translation.
    public string GetTranslation(string term, bool debugMode, bool showTermId)
    {
        if (term != null && TranslationsCache?.Terms.TryGetValue(term, out Dictionary<string, string> texts) == true &&
            texts.TryGetValue(Language ?? "", out string text))
        {
            return showTermId ? $"{text} [{term}]" : text;
        }

        return debugMode ? $"[{term}]" : term;
    }
}
