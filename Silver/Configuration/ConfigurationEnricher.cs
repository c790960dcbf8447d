using System.Xml;

namespace Silver.Configuration;

// Completes report configurations with what a solution's configuration file defines.
public class ConfigurationEnricher
{
    public ConfigurationEnricher(string solutionName, XmlDocument configurationFile)
    {
        SolutionName = solutionName;
        ConfigurationFile = configurationFile;
    }

    public string SolutionName { get; }

    public XmlDocument ConfigurationFile { get; }
}
