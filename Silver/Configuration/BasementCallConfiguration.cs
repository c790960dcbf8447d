using System.Xml;

namespace Silver.Configuration;

// A named basement call of a solution (its <BasementCall> element).
public class BasementCallConfiguration
{
    public string Name { get; set; }

    // The basement function called, e.g. "Basement:EssenceTools.SystemDateTime()".
    public string Function { get; set; }

    // The basement call that "BasementCall:<name>" names in the solution's configuration; null when there is none.
    public static BasementCallConfiguration GetBasementCallConfiguration(string solutionName, string basementCallExpression,
        XmlDocument configurationFile)
    {
        const string prefix = "BasementCall:";
        if (basementCallExpression is null || !basementCallExpression.StartsWith(prefix) || configurationFile?.DocumentElement is null)
        {
            return null;
        }

        string name = basementCallExpression.Substring(prefix.Length);
        XmlElement node = configurationFile.DocumentElement.SelectNodes("BasementCalls/BasementCall")
            .OfType<XmlElement>()
            .FirstOrDefault(x => x.GetAttribute("name") == name);
        return node is null ? null : new BasementCallConfiguration { Name = name, Function = node.GetAttribute("function") };
    }
}
