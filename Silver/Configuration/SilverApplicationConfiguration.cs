using System.Xml;
using Silver.Core;

namespace Silver.Configuration;

// The application XML and the settings of its solutions.
public class SilverApplicationConfiguration
{
    // The configuration of the loaded application.
    public static SilverApplicationConfiguration StaticApplicationConfiguration { get; set; }

    public XmlDocument ApplicationDocument { get; set; }

    // The folder of the application (its XML, templates, solutions).
    public string ApplicationPath { get; set; }

    public List<SilverSolutionConfiguration> Solutions { get; set; } = new();

    public Errors Errors { get; set; } = new();

    // Writes ApplicationDocument back to Xml/SilverApplication.xml; a failure is added to Errors.
    public void SaveConfiguration()
    {
        try
        {
            ApplicationDocument.Save(Path.Combine(ApplicationPath, "Xml", "SilverApplication.xml"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            Errors.Add(new Error("The application XML could not be saved: " + e.Message));
        }
    }
}
