using System.Data;
using System.Security.Claims;
using System.Xml;
using System.Xml.Serialization;
using Silver.BusinessControllers;
using Silver.Configuration;

namespace Silver.Application;

// A loaded solution: its settings and its configuration XML.
public class SilverSolution
{
    public SilverSolutionConfiguration Configuration { get; set; }

    public SilverConfigurationManager ConfigurationManager { get; set; }

    // The solution's building file (reception, floors, dynamic menus, reports) and what was read from it.
    public XmlDocument BuildingFile { get; set; }

    public BuildingConfiguration BuildingConfiguration { get; set; }

    public TranslationsCache TranslationsCache { get; set; }

    public ReportInstanceManager ReportInstanceManager { get; set; }

    // Reads BuildingConfiguration again from the solution's files.
    // (MySolution.Building.xml beside the solution's XML, root <Building>; an empty building when there is none.)
    public void ReloadBuildingConfiguration()
    {
        BuildingFile = new XmlDocument();
        string path = SolutionFilePath(".Building.xml");
        if (File.Exists(path))
        {
            BuildingFile.Load(path);
        }
        else
        {
            BuildingFile.LoadXml("<Building />");
        }

        using XmlNodeReader reader = new(BuildingFile);
        BuildingConfiguration = (BuildingConfiguration)new XmlSerializer(typeof(BuildingConfiguration)).Deserialize(reader);
    }

    // A file beside the solution's XML: MySolution.xml gives MySolution<suffix>.
    public string SolutionFilePath(string suffix) => Path.Combine(Configuration.ApplicationDirectory, "Xml",
        Path.GetFileNameWithoutExtension(ConfigurationManager.Settings.SolutionFileName) + suffix);

    // Applies the access rights (grant, revoke, UI actions and forms) that the facade's user has in this solution:
    // the user's roles become role claims, whose value type is the role's group.
    public void LoadAccessControllerSettings(AccessControllerNewFacade accessControllerFacade)
    {
        SilverUserSession session = accessControllerFacade.UserSession;
        session.UserClaims = accessControllerFacade.GetUserRoles(session.CurrentUser)
            .Select(role => new Claim(ClaimTypes.Role, role.Data.Property("Code").ValueToString, role.Data.Property("ROLEGROUP").ValueToString))
            .ToList();
    }

    // The names of the solution's business controllers.
    public IEnumerable<string> GetBussinessControllersNames() =>
        ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("BusinessControllers/BusinessController")
            .OfType<XmlElement>()
            .Select(x => x.GetAttribute("name"))
            .ToList();

    public LookUpConfiguration GetLookupConfiguration(string lookupName) => throw new NotImplementedException();

    // The rows of a lookup, filtered, read for the user.
    public DataSet GetLookUpData(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade) => throw new NotImplementedException();

    public int GetLookUpCount(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade) => throw new NotImplementedException();
}
