using System.Xml.Serialization;

namespace Silver.Models.EditModel.BasementCalls;

// The <BasementCall> element of <BasementCalls> in the solution XML.
[XmlRoot("BasementCall")]
public class BasementCallEditModel : BaseEditModel
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    // The basement function called, e.g. "Basement:EssenceTools.SystemDateTime()".
    [XmlAttribute("function")]
    public string Function { get; set; }

    // How a property source refers to this call (not stored).
    public string BasementCallValue => "BasementCall:" + Name;
}
