using System.Xml.Serialization;

namespace Silver.Models.EditModel.Controller;

// The kanban view of a controller's list.
public class Kanban
{
    // The id of the card (BeCard) each entity is shown with.
    [XmlAttribute("cardTemplate")]
    public string CardTemplate { get; set; }
}
