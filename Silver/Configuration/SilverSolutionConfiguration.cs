using Silver.Models.Authorizations;

namespace Silver.Configuration;

// The settings of one solution, from its <Solution> element in the application XML.
public class SilverSolutionConfiguration
{
    public string ID { get; set; }

    public string SolutionName { get; set; }

    public SilverSolutionDomains Domains { get; set; } = new();

    public AuthorizationConfiguration Authorizations { get; set; }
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
