using System.Xml;
using System.Xml.Serialization;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel;

// A property of a base entity (one column of its table).
public class Property
{
    [XmlAttribute("baseEntityPropertyName")]
    public string BaseEntityPropertyName { get; set; }

    [XmlAttribute("dataType")]
    public string DataType { get; set; }

    [XmlAttribute("primaryKey")]
    public bool PrimaryKey { get; set; }

    [XmlAttribute("required")]
    public bool Required { get; set; }

    [XmlAttribute("treatAsBoolean")]
    public bool TreatAsBoolean { get; set; }

    [XmlAttribute("booleanFalseValue")]
    public string BooleanFalseValue { get; set; }

    public Label Label { get; set; } = new();

    public Input Input { get; set; } = new();

    public Domain Domain { get; set; }

    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public BaseEntityEditModel BaseEntity { get; set; }

    // The database column behind the property, looked up when the editor loads the base entity.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public DbColumnInfo DbColumnInfo { get; set; }

    // What the editor does not change (data storage, input control...), written back as it was read.
    [XmlAnyAttribute, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlAttribute[] OtherAttributes { get; set; }

    [XmlAnyElement, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlElement[] OtherElements { get; set; }
}
