using System.Xml;
using System.Xml.Serialization;
using Silver.Models.Authorizations;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.Solution;

// A <Solution> element of <Solutions> in the application XML.
[XmlRoot("Solution")]
public class SASolutionEditModel : BaseEditModel
{
    [XmlAttribute("solutionID")]
    public string SolutionID { get; set; }

    [XmlAttribute("name")]
    public string Name { get; set; }

    public SolutionDomains Domains { get; set; }

    // Read and written apart from the rest of the node by AuthorizationConfigurationSerializer (secrets are encrypted).
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public AuthorizationConfiguration Authorizations { get; set; }

    // The entries the editor does not change (file, language, variables, mail...), written back as they were read.
    [XmlAnyAttribute]
    public XmlAttribute[] OtherAttributes { get; set; }

    [XmlAnyElement]
    public XmlElement[] OtherElements { get; set; }
}

public class SolutionDomains
{
    public ODataDomains ODataDomains { get; set; }

    public ExactOnlineDomains ExactOnlineDomains { get; set; }

    // The OLE DB domains, kept as they were read.
    [XmlAnyElement]
    public XmlElement[] OtherElements { get; set; }
}

public class ODataDomains
{
    [XmlElement("OData")]
    public List<ODataDomain> OData { get; set; } = new();
}

public class ODataDomain
{
    [XmlAttribute("identifier")]
    public string Identifier { get; set; }

    [XmlAttribute("baseURL")]
    public string BaseURL { get; set; }

    [XmlAttribute("meta")]
    public string Meta { get; set; }

    [XmlAttribute("authorizationProfileId")]
    public string AuthorizationProfileId { get; set; }
}

public class ExactOnlineDomains
{
    [XmlElement("ExactOnline")]
    public List<ExactOnlineDomain> ExactOnline { get; set; } = new();
}

public class ExactOnlineDomain
{
    [XmlAttribute("identifier")]
    public string Identifier { get; set; }

    [XmlAttribute("division")]
    public string Division { get; set; }

    [XmlAttribute("authorizationProfileId")]
    public string AuthorizationProfileId { get; set; }
}
