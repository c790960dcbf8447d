using System.Xml.Serialization;
using Silver.Models.Actions;

namespace Silver.Models.SilverMenus;

// An item of a dynamic menu, with the methods that decide whether it is shown and enabled.
public class SilverMenuItem
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    // "true" or "false".
    [XmlAttribute("visibility")]
    public string Visibility { get; set; }

    public MethodCallerAction VisibilityMethodAction { get; set; }

    public MethodCallerAction EnableMethodAction { get; set; }
}
