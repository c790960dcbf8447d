/*
 * Holds a base entity's properties as repeated Property elements.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel;

public class Properties
{
    [XmlElement("Property")]
    public ObservableCollection<Property> Property { get; set; } = new();

    /// <summary>
    /// True once any property's column is marked new. Properties without column info count as not
    /// new. Never serialized.
    /// </summary>
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public bool HasNewColumn => Property.Any(property => property.DbColumnInfo?.IsNewColumn == true);
}
