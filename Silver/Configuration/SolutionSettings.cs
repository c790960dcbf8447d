namespace Silver.Configuration;

// The settings of a solution's configuration file.
public class SolutionSettings
{
    // The solution's XML file, e.g. "MySolution.xml"; its JSON configurations sit beside it as "MySolution.json".
    public string SolutionFileName { get; set; }

    public string SolutionLanguage { get; set; }
}
