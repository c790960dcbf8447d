using System.Data;
using System.Xml;
using Silver.Configuration.Authorizations;
using Silver.Core;
using Silver.BusinessControllers;
using Silver.Configuration;

namespace Silver.Application;

// The running application with its solutions.
public class SilverApplication
{
    private static SilverApplication instance;

    public static SilverApplication Instance => instance ??= Load();

    public SilverApplicationConfiguration Configuration { get; set; }

    public List<SilverSolution> Solutions { get; set; } = new();

    public AccessControllerCache AccessControllerCache { get; set; } = new();

    // The report definitions of the solution templates, encrypted with their template's key.
    public List<ReportDefinitions> ReportDefinitionsList { get; set; } = new();

    // The solution with this name or id; null when there is none.
    public SilverSolution GetCurrentSolution(string solutionName)
    {
        if (string.IsNullOrEmpty(solutionName))
        {
            return null;
        }

        return Solutions.FirstOrDefault(s =>
            string.Equals(s.Configuration?.Name, solutionName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s.Configuration?.ID, solutionName, StringComparison.OrdinalIgnoreCase));
    }

    // The user name as the central store knows it.
    public string QualifyUserName(string userName) => throw new NotImplementedException();

    // Reads the application XML (Xml/SilverApplication.xml under the application path) and the solutions it lists:
    // <Solutions><Solution solutionID="..." name="..." file="MySolution.xml" /></Solutions>, each solution's XML beside it.
    private static SilverApplication Load()
    {
        string path = GlobalConfiguration.Instance?.PhysicalApplicationPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            path = AppContext.BaseDirectory;
        }

        XmlDocument document = new();
        document.Load(Path.Combine(path, "Xml", "SilverApplication.xml"));
        SilverApplication application = new()
        {
            Configuration = new SilverApplicationConfiguration { ApplicationDocument = document, ApplicationPath = path }
        };

        foreach (XmlElement node in document.SelectNodes("//Solutions/Solution").OfType<XmlElement>())
        {
            string id = node.GetAttribute("solutionID");
            SilverSolutionConfiguration configuration = new()
            {
                ID = id,
                Name = node.GetAttribute("name"),
                ApplicationDirectory = path,
                Authorizations = AuthorizationConfigurationSerializer.Read(node, id)
            };
            XmlDocument solutionDocument = new();
            solutionDocument.Load(Path.Combine(path, "Xml", node.GetAttribute("file")));
            application.Solutions.Add(new SilverSolution
            {
                Configuration = configuration,
                ConfigurationManager = new SilverConfigurationManager
                {
                    ConfigurationFile = solutionDocument,
                    Settings = new SolutionSettings { SolutionFileName = node.GetAttribute("file") }
                }
            });
            application.Configuration.Solutions.Add(configuration);
        }

        SilverApplicationConfiguration.StaticApplicationConfiguration = application.Configuration;
        return application;
    }

    // The business controller with this name, working for the user; null when the solution has none.
    public static SilverBusinessController CreateBusinessController(string name, SilverUserSession userSession,
        string businessEntityListName = null) => throw new NotImplementedException();

    // The rows of an application-wide lookup, filtered, read for the user.
    public DataSet GetLookUpData(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade) => throw new NotImplementedException();

    public int GetLookUpCount(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade) => throw new NotImplementedException();
}
