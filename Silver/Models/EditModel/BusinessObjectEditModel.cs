using System.Xml.Serialization;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel;

// The <BusinessObject> element of <BusinessObjects>: the table or entity set behind a base entity.
[XmlRoot("BusinessObject")]
public class BusinessObjectEditModel : BaseEditModel
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    // Identifies the definition among the references of a dependency analysis; names are unique per kind.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string Id => "BusinessObject:" + Name;

    [XmlAttribute("version")]
    public string Version { get; set; }

    [XmlAttribute("domain")]
    public string _Domain { get; set; }

    public BusinessObjectDomain Domain { get; set; } = new();
}

public class BusinessObjectDomain
{
    public BOOledb OleDB { get; set; }

    public BOOData OData { get; set; }
}

public class BOOledb
{
}

public class BOOData
{
}
