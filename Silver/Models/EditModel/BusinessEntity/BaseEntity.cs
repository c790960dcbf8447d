using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Silver.Models.EditModel.BusinessEntity;

// A base entity used by a business entity, with the business properties taken from it.
public class BaseEntity
{
    [XmlAttribute("behaviour")]
    public string Behaviour { get; set; }

    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("domain")]
    public string Domain { get; set; }

    [XmlAttribute("version")]
    public string Version { get; set; }

    [XmlElement("Property")]
    public ObservableCollection<Property> Property { get; set; } = new();
}
