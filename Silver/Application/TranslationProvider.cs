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

    public string GetTranslation(string term, bool debugMode, bool showTermId) => throw new NotImplementedException();
}
