using System.Data;
using System.Xml;
using Silver.Configuration.Authorizations;
using Silver.Core;
using Silver.BusinessControllers;
using Silver.Configuration;
using Silver.Models.EditModel.Solution;
using Silver.Security;

namespace Silver.Application;

// The running application with its solutions.
public class SilverApplication
{
    /// <summary>
    /// Null until the first read of Instance; only Load's result is ever stored here.
    /// </summary>
    private static SilverApplication instance;
    // Held while the instance is looked up or loaded.
    private static readonly Lock instanceLock = new();

    public static SilverApplication Instance
    {
        get
        {
            using Lock.Scope loading = instanceLock.EnterScope();
            // The lock makes concurrent first reads load once. If Load throws, nothing is stored
            // and the next read tries again.
            return instance ??= Load();
        }
    }

    public SilverApplicationConfiguration Configuration { get; set; }

    public List<SilverSolution> Solutions { get; set; } = new();

    public AccessControllerCache AccessControllerCache { get; set; } = new();

    // The report definitions of the solution templates, encrypted with their template's key.
    public List<ReportDefinitions> ReportDefinitionsList { get; set; } = new();

    // The solution with this name or id; null when there is none.
    public SilverSolution GetCurrentSolution(string solutionName)
    {
        // A null or empty name gives null without scanning the solutions.
        if (string.IsNullOrEmpty(solutionName))
        {
            return null;
        }

        // Matches name or id, ignoring case. When one solution's name equals another's id, the
        // first in load order wins.
        return Solutions.FirstOrDefault(s =>
            string.Equals(s.Configuration?.Name, solutionName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s.Configuration?.ID, solutionName, StringComparison.OrdinalIgnoreCase));
    }

    // The user name as the central store knows it.
    // The user name as the central store knows it: "Solution\\user"; a name without a solution is taken to be of the
    // application's only solution.
    public string QualifyUserName(string userName)
    {
        if (userName == null || userName.Contains('\\') || Solutions.Count != 1)
        {
            return userName;
        }

        return Solutions[0].Configuration.Name + "\\" + userName;
    }

    // Reads the application XML (Xml/SilverApplication.xml under the application path) and the solutions it lists:
    // <Solutions><Solution solutionID="..." name="..." file="MySolution.xml" language="en" /></Solutions>, each solution's
    // XML beside it with its building (MySolution.Building.xml) and translations (MySolution.Translations.xml).
    // |DataDirectory| in a connection string is the application path.
    private static SilverApplication Load()
    {
        string path = GlobalConfiguration.Instance?.PhysicalApplicationPath;
        // Falls back to the process's base directory when there is no global configuration or its
        // path is blank.
        if (string.IsNullOrWhiteSpace(path))
        {
            path = AppContext.BaseDirectory;
        }

        // Set first, so the value is in place for everything built below.
        AppDomain.CurrentDomain.SetData("DataDirectory", path);
        XmlDocument document = new();
        // A missing or malformed file throws out of Instance, and nothing is cached.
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
            // Runs after ID is set, because the secrets' decryption key is generated from
            // configuration.ID.
            ReadSettings(node, configuration);
            XmlDocument solutionDocument = new();
            solutionDocument.Load(Path.Combine(path, "Xml", node.GetAttribute("file")));
            SilverSolution solution = new()
            {
                Configuration = configuration,
                ConfigurationManager = new SilverConfigurationManager
                {
                    ConfigurationFile = solutionDocument,
                    ConfigurationPath = Path.Combine(path, "Xml", node.GetAttribute("file")),
                    Settings = new SolutionSettings { SolutionFileName = node.GetAttribute("file"), SolutionLanguage = node.GetAttribute("language") },
                    ConfigurationStore = new ConfigurationStore(),
                    ControllerCache = new ControllerCache()
                }
            };
            // Needs Configuration and Settings.SolutionFileName set above, because
            // SolutionFilePath reads both.
            solution.ReloadBuildingConfiguration();
            solution.TranslationsCache = TranslationsCache.Load(solution.SolutionFilePath(".Translations.xml"));
            // Solutions and Configuration.Solutions get one entry per <Solution>, in the same
            // order.
            application.Solutions.Add(solution);
            application.Configuration.Solutions.Add(configuration);
        }

        foreach (XmlElement node in document.SelectNodes("//ReportDefinitions/ReportDefinition").OfType<XmlElement>())
        {
            application.ReportDefinitionsList.Add(new ReportDefinitions
            {
                TemplateID = Guid.Parse(node.GetAttribute("templateID")),
                Definitions = node.InnerText.Trim()
            });
        }

        // Published only after everything is read, so a failed load never leaves this half set.
        SilverApplicationConfiguration.StaticApplicationConfiguration = application.Configuration;
        return application;
    }

    // Domains (connection strings stay encrypted), environment variables, secrets (decrypted with the solution key)
    // and mail settings of a <Solution> element.
    private static void ReadSettings(XmlElement node, SilverSolutionConfiguration configuration)
    {
        foreach (XmlElement domain in node.SelectNodes("Domains/OleDBDomains/OleDB").OfType<XmlElement>())
        {
            // Registered is true only for the exact text "true".
            configuration.Domains.OleDB.Add(new SilverSolutionDomainOleDB
            {
                Identifier = domain.GetAttribute("identifier"),
                ConnectionString = domain.GetAttribute("connectionString"),
                SchemaPrefix = domain.GetAttribute("schemaPrefix"),
                OleDBType = domain.GetAttribute("oleDBType"),
                Registered = domain.GetAttribute("registered") == "true"
            });
        }

        // One decryptor per solution, keyed by that solution's ID.
        Decryptor decryptor = new(SecurityUtils.GenerateKey(configuration.ID, 1));
        foreach (XmlElement variable in node.SelectNodes("EnvironmentVariables/Variable | EnvironmentSecrets/Variable").OfType<XmlElement>())
        {
            // The union XPath returns both kinds in document order; the parent element's name
            // tells a secret apart.
            bool secret = variable.ParentNode.Name == "EnvironmentSecrets";
            (secret ? configuration.EnvironmentSecrets : configuration.EnvironmentVariables).Variables.Add(new SolutionVariable
            {
                Name = variable.GetAttribute("name"),
                Value = secret ? decryptor.Decrypt(variable.GetAttribute("value")) : variable.GetAttribute("value")
            });
        }

        if (node.SelectSingleNode("Mail") is XmlElement mail)
        {
            configuration.MailFromAddress = mail.GetAttribute("fromAddress");
            configuration.SmtpServerAddress = mail.GetAttribute("server");
            // A missing or non-numeric port falls back to 25.
            configuration.SmtpServerPort = int.TryParse(mail.GetAttribute("port"), out int port) ? port : 25;
            configuration.SmtpServerUsername = mail.GetAttribute("username");
            configuration.SmtpServerPassword = mail.GetAttribute("password");
            // Only the exact text "true" enables SSL.
            configuration.EnableSSL = mail.GetAttribute("enableSSL") == "true";
        }
    }

    // The business controller with this name, working for the user; null when the solution has none.
    public static SilverBusinessController CreateBusinessController(string name, SilverUserSession userSession,
        string businessEntityListName = null)
    {
        // A null session or an unknown solution gives null rather than throwing.
        SilverSolution solution = Instance.GetCurrentSolution(userSession?.CurrentSolution);
        return solution == null ? null : BusinessControllerFactory.Create(solution, name, businessEntityListName);
    }

    // The rows of an application-wide lookup, filtered, read for the user.
    // (Those of the user's solution.)
    public DataSet GetLookUpData(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade) =>
        GetCurrentSolution(userSession?.CurrentSolution)?.GetLookUpData(lookupName, filter, userSession, accessControllerFacade);

    /// <summary>
    /// 0 when the user's solution is not found or its lookup fails.
    /// </summary>
    public int GetLookUpCount(string lookupName, SilverLookUpFilters filter, SilverUserSession userSession,
        AccessControllerNewFacade accessControllerFacade) =>
        GetCurrentSolution(userSession?.CurrentSolution)?.GetLookUpCount(lookupName, filter, userSession, accessControllerFacade) ?? 0;
}
