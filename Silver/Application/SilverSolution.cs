using System.Data;
using System.Security.Claims;
using System.Xml;
using System.Xml.Serialization;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel.Lookup;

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
        // A fresh document on each call, so a reload never keeps content from the previous one.
        BuildingFile = new XmlDocument();
        string path = SolutionFilePath(".Building.xml");
        // Only a missing file gives the empty building. A malformed one throws from Load, leaving
        // BuildingFile empty and BuildingConfiguration unchanged.
        if (File.Exists(path))
        {
            BuildingFile.Load(path);
        }
        else
        {
            BuildingFile.LoadXml("<Building />");
        }

        using XmlNodeReader reader = new(BuildingFile);
        // A root element the serializer does not accept throws InvalidOperationException.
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
        // Replaces the whole claim list, in the roles' Code order. Roles are read for CurrentUser,
        // not LoggedInUserID.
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

    // <LookUp name type="Base"><Base baseEntityName dataKeyColumnName displayDataColumnName useCalculatedDisplayData
    // calculatedDisplayData calculatedDisplayDataHeader /></LookUp>; null when there is no such lookup.
    public LookUpConfiguration GetLookupConfiguration(string lookupName)
    {
        XmlElement lookup = LookUpNode(lookupName);
        // A lookup without a <Base> child still gives a configuration, with null columns and
        // UseCalculatedDisplayData false.
        XmlElement domain = (XmlElement)lookup?.SelectSingleNode("Base");
        return lookup == null ? null : new LookUpConfiguration
        {
            Name = lookupName,
            LookupType = LookupType.Base,
            LookUpDomainBase = new LookUpDomainBase
            {
                DataKeyColumnName = domain?.GetAttribute("dataKeyColumnName"),
                DisplayDataColumnName = domain?.GetAttribute("displayDataColumnName"),
                UseCalculatedDisplayData = domain?.GetAttribute("useCalculatedDisplayData") == "true",
                CalculatedDisplayData = domain?.GetAttribute("calculatedDisplayData"),
                CalculatedDisplayDataHeader = domain?.GetAttribute("calculatedDisplayDataHeader")
            }
        };
    }

    // The rows of a lookup's base entity (a column for each base property), filtered and ordered by the display
    // column; null, with the facade's ActionResult failed, when the lookup cannot be read.
    public DataSet GetLookUpData(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade)
    {
        LookUpConfiguration configuration = GetLookupConfiguration(lookupName);
        try
        {
            // Thrown inside the try, so an unknown lookup is reported through ActionResult like a
            // failed read.
            if (configuration == null)
            {
                throw new InvalidOperationException($"The solution has no lookup {lookupName}.");
            }

            BusinessEntityStore store = BusinessControllerFactory.BaseEntityStore(this, LookUpNode(lookupName).SelectSingleNode("Base/@baseEntityName")?.Value);
            List<object> parameters = new();
            // A null filter counts as no filters. Every condition is built with the same
            // parameters list, which is later passed with the query.
            string where = string.Join(" AND ", (filter ?? new SilverLookUpFilters()).Select(f => store.Condition(
                new BusinessEntityProperty { Name = f.PropertyName, Value = f.Value, SearchOperator = f.Operator }, parameters)));
            DataTable table = new(lookupName);
            // Columns are named by the store's keys, and rows are read by its values in the same
            // order, so positions line up.
            foreach (string column in store.Columns.Keys)
            {
                table.Columns.Add(column, typeof(object));
            }

            // Ordered by the display column, or by the store's first column when none is
            // configured.
            foreach (Dictionary<string, object> row in BusinessEntityStore.Read(store.ConnectionString,
                store.Select(where, store.Columns[string.IsNullOrEmpty(configuration.LookUpDomainBase.DisplayDataColumnName) ? store.Columns.Keys.First() : configuration.LookUpDomainBase.DisplayDataColumnName]), parameters.ToArray()))
            {
                // Null values are stored as DBNull, as DataTable requires.
                table.Rows.Add(store.Columns.Values.Select(column => row[column] ?? DBNull.Value).ToArray());
            }

            accessControllerFacade.ActionResult = new SilverActionResult(SilverActionResult.SilverActionsResults.Success);
            DataSet result = new();
            result.Tables.Add(table);
            return result;
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or System.Data.Common.DbException)
        {
            accessControllerFacade.ActionResult = new SilverActionResult(SilverActionResult.SilverActionsResults.Failed,
                new Errors { new Error(e.Message) });
            return null;
        }
    }

    /// <summary>
    /// Counts by reading every row; a failed read counts 0.
    /// </summary>
    public int GetLookUpCount(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade) =>
        GetLookUpData(lookupName, filter, userSession, accessControllerFacade)?.Tables[0].Rows.Count ?? 0;

    /// <summary>
    /// The first lookup whose name matches exactly, with case.
    /// </summary>
    private XmlElement LookUpNode(string lookupName) =>
        ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("LookUps/LookUp").OfType<XmlElement>()
            .FirstOrDefault(x => x.GetAttribute("name") == lookupName);
}
