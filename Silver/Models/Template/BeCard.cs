using System.Xml.Serialization;
using Silver.Models.EditModel;

namespace Silver.Models.Template;

// A card template of a business entity, designed in the card editor and kept in the solution's JSON.
// The card is the root container of its controls.
public class BeCard : BaseEditModel, ICardContainer
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string BusinessEntity { get; set; }

    public string ControllerName { get; set; }

    public string HtmlContent { get; set; }

    public Guid ControlId { get; set; }

    public List<ICardControl> Controls { get; set; } = new();

    [XmlIgnore, Newtonsoft.Json.JsonIgnore]
    public bool AllowDrop { get; set; } = true;

    [XmlIgnore, Newtonsoft.Json.JsonIgnore]
    public bool AllowPaste { get; set; } = true;

    // Set by the card designer when the card is edited.
    [XmlIgnore, Newtonsoft.Json.JsonIgnore]
    public bool IsChanged { get; set; }
}
