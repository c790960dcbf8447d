using System.Xml;

namespace Silver.Configuration;

// Holds a solution's configuration XML in memory; the editor changes it and saves it.
public class SilverConfigurationManager
{
    public XmlDocument ConfigurationFile { get; set; }

    public SolutionSettings Settings { get; set; } = new();

    public ControllerCache ControllerCache { get; set; }

    public ConfigurationStore ConfigurationStore { get; set; }

    // The file ConfigurationFile was read from.
    public string ConfigurationPath { get; set; }

    public void SaveConfiguration() => ConfigurationFile.Save(ConfigurationPath);
}
