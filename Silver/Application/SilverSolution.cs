using System.Data;
using System.Xml;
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
    public void ReloadBuildingConfiguration() => throw new NotImplementedException();

    // Applies the access rights (grant, revoke, UI actions and forms) that the facade's user has in this solution.
    public void LoadAccessControllerSettings(AccessControllerNewFacade accessControllerFacade) =>
        throw new NotImplementedException();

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
