using System.Xml.Serialization;
using Silver.Models.EditModel.BusinessEntity;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel;

// The <BaseEntity> element of <BaseEntities> in the solution XML.
[XmlRoot("BaseEntity")]
public class BaseEntityEditModel : BaseEditModel
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    // Identifies the definition among the references of a dependency analysis; names are unique per kind.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string Id => "BaseEntity:" + Name;

    [XmlAttribute("version")]
    public string Version { get; set; }

    [XmlAttribute("businessObjectName")]
    public string BusinessObjectName { get; set; }

    // The domain type name ("OleDB", "OData", "ESCRepository", ...).
    [XmlAttribute("domain")]
    public string _Domain { get; set; }

    public Domain Domain { get; set; }

    public Properties Properties { get; set; } = new();

    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public bool IsNewBaseEntity { get; set; }

    // The business entities built on this base entity, linked when the editor loads them.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public IEnumerable<BusinessEntityEditModel> BusinessEntities { get; set; }

    // Names chosen in the designer for promoting the base entity to a controller.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string ControllerName { get; set; }

    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string ControllerListName { get; set; }
}
