using System.Xml.Serialization;

namespace Silver.Configuration;

// A lookup on a base entity: its key and display columns, or a display text computed from a "$$column$$" template.
// (The <Base> element of a <LookUp>, as the editor reads and writes it.)
public class LookUpDomainBase
{
    [XmlAttribute("baseEntityName")]
    public string BaseEntityName { get; set; }

    [XmlAttribute("dataKeyColumnName")]
    public string DataKeyColumnName { get; set; }

    [XmlAttribute("displayDataColumnName")]
    public string DisplayDataColumnName { get; set; }

    [XmlAttribute("useCalculatedDisplayData")]
    public bool UseCalculatedDisplayData { get; set; }

    [XmlAttribute("calculatedDisplayData")]
    public string CalculatedDisplayData { get; set; }

    [XmlAttribute("calculatedDisplayDataHeader")]
    public string CalculatedDisplayDataHeader { get; set; }
}
