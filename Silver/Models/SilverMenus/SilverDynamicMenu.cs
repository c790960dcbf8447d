using System.Xml.Serialization;
using Newtonsoft.Json;
using Silver.Models.Actions;

namespace Silver.Models.SilverMenus;

// A menu of the building file: <SilverDynamicMenu name="…" visibility="true|false">, its items and the method
// that decides whether it is shown.
[XmlRoot("SilverDynamicMenu")]
public class SilverDynamicMenu
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    // "true" or "false"; shown when not set.
    [XmlAttribute("visibility")]
    public string Visibility { get; set; }

    public MethodCallerAction VisibilityMethodAction { get; set; }

    [XmlElement("SilverMenuItem")]
    public List<SilverMenuItem> Items { get; set; } = new();

    [XmlIgnore, JsonIgnore]
    public bool IsChanged { get; set; }
}
