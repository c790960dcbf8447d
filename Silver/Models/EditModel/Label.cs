using System.Xml.Serialization;

namespace Silver.Models.EditModel;

public class Label
{
    [XmlAttribute("labelText")]
    public string LabelText { get; set; }

    // A lookup that shows the column's value as its text.
    [XmlAttribute("lookupName")]
    public string LookupName { get; set; }
}
