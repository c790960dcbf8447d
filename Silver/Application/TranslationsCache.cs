using System.Xml;

namespace Silver.Application;

// The translations of a solution, loaded with it from MySolution.Translations.xml:
// <Translations><Term id="Welcome"><Translation language="nl">Welkom</Translation></Term></Translations>
public class TranslationsCache
{
    // Text by term id, then by language code.
    public Dictionary<string, Dictionary<string, string>> Terms { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // Empty when the file does not exist.
    public static TranslationsCache Load(string path)
    {
        TranslationsCache cache = new();
        if (!File.Exists(path))
        {
            return cache;
        }

        XmlDocument document = new();
        document.Load(path);
        foreach (XmlElement term in document.SelectNodes("//Term").OfType<XmlElement>())
        {
            cache.Terms[term.GetAttribute("id")] = term.SelectNodes("Translation").OfType<XmlElement>()
                .ToDictionary(t => t.GetAttribute("language"), t => t.InnerText, StringComparer.OrdinalIgnoreCase);
        }

        return cache;
    }
}
