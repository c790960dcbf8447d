using System.Xml.Serialization;

namespace Silver.Models.EditModel;

public class Label
{
    [XmlAttribute("labelText")]
    public string LabelText { get; set; }
}
