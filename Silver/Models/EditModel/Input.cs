using System.Xml.Serialization;

namespace Silver.Models.EditModel;

public class Input
{
    [XmlAttribute("maxLength")]
    public int MaxLength { get; set; }

    [XmlAttribute("readOnly")]
    public bool ReadOnly { get; set; }

    // A lookup whose values the input offers.
    [XmlAttribute("lookupName")]
    public string LookupName { get; set; }
}
