using Silver.Models.Authorizations;
using Silver.Models.EditModel.Solution;

namespace Silver.Configuration;

// The settings of one solution, from its <Solution> element in the application XML.
public class SilverSolutionConfiguration
{
    public string ID { get; set; }

    // The same as Name (the training-data submission reads this one).
    [System.Xml.Serialization.XmlIgnore, Newtonsoft.Json.JsonIgnore]
    public string SolutionName { get => Name; set => Name = value; }

    // The solution's name, as users and the central store know it.
    public string Name { get; set; }

    // The folder of the solution (its Xml folder, Cards.json, Layouts.json).
    public string ApplicationDirectory { get; set; }

    // Paths of the solution's files, relative to ApplicationDirectory.
    [System.Xml.Serialization.XmlIgnore, Newtonsoft.Json.JsonIgnore]
    public DirectoryManagement DirectoryManagement => new(ApplicationDirectory);

    public SilverSolutionDomains Domains { get; set; } = new();

    public AuthorizationConfiguration Authorizations { get; set; }

    // Named values for $$Env:...$$ and $$Secret:...$$.
    public SolutionVariables EnvironmentVariables { get; set; } = new();

    public SolutionVariables EnvironmentSecrets { get; set; } = new();

    // Outgoing mail, used when the host's configuration has no SMTP section.
    public string MailFromAddress { get; set; }

    public string SmtpServerAddress { get; set; }

    public int SmtpServerPort { get; set; }

    public string SmtpServerUsername { get; set; }

    public string SmtpServerPassword { get; set; }

    public bool EnableSSL { get; set; }
}

public class SilverSolutionDomains
{
    public List<SilverSolutionDomainOleDB> OleDB { get; set; } = new();

    public List<SilverSolutionDomainOData> OData { get; set; } = new();
}

public class SilverSolutionDomainOleDB
{
    public string Identifier { get; set; }

    // Encrypted with the solution key (SecurityUtils.GenerateKey(ID, 1)).
    public string ConnectionString { get; set; }

    public string SchemaPrefix { get; set; }

    // The database kind behind the OLE DB provider, e.g. "MSSQLSERVER".
    public string OleDBType { get; set; }

    public bool Registered { get; set; }
}

public class SilverSolutionDomainOData
{
    public string Identifier { get; set; }

    public string BaseURL { get; set; }

    public string Meta { get; set; }

    public string AuthorizationProfileId { get; set; }

    // "OData" or "ExactOnline".
    public string ODataType { get; set; } = "OData";
}

public class SilverSolutionDomainExactOnline : SilverSolutionDomainOData
{
    public SilverSolutionDomainExactOnline()
    {
        ODataType = "ExactOnline";
    }

    public string Division { get; set; }
}
