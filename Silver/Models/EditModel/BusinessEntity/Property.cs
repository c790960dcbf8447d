using System.Xml.Serialization;
using Silver.Models.Actions;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.BusinessEntity;

// A property of a business entity, based on a property of one of its base entities.
public class Property
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("baseEntityPropertyName")]
    public string BaseEntityPropertyName { get; set; }

    [XmlAttribute("dataType")]
    public string DataType { get; set; }

    [XmlAttribute("hideFromUI")]
    public string HideFromUI { get; set; }

    [XmlAttribute("ordinalPosition")]
    public int OrdinalPosition { get; set; }

    [XmlAttribute("uiPriority")]
    public int UiPriority { get; set; }

    public Label Label { get; set; } = new();

    public Input Input { get; set; } = new();

    public Domain Domain { get; set; }

    public Search Search { get; set; } = new();

    public List List { get; set; } = new();

    public Source Source { get; set; } = new();

    public Validators Validators { get; set; } = new();

    // Method actions that decide the property's state at run time.
    public MethodCallerAction HideFromUiMethod { get; set; }

    // The base entity the property comes from, set when the editor lists a business entity's properties.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string GroupName { get; set; }
}
