using System.Xml;
using System.Xml.Serialization;
using Silver.Models.Actions;
using Silver.Models.EditModel.SilverBusinessEntity;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.Controller;

// The <BusinessController> element of <BusinessControllers> in the solution XML.
[XmlRoot("BusinessController")]
public class BusinessControllerEditModel : BaseEditModel
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    // Identifies the definition among the references of a dependency analysis; names are unique per kind.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string Id => "BusinessController:" + Name;

    [XmlAttribute("uiName")]
    public string UiName { get; set; }

    [XmlAttribute("description")]
    public string Description { get; set; }

    [XmlAttribute("group")]
    public string Group { get; set; }

    public SilverBusinessEntities SilverBusinessEntities { get; set; }

    [XmlArray("SubControllers"), XmlArrayItem("SubController")]
    public List<SubController> SubControllers { get; set; } = new();

    public EventTriggers EventTriggers { get; set; } = new();

    // The kanban view of the controller's list, showing its entities as cards.
    public Kanban Kanban { get; set; }

    // The silver business entity named in SilverBusinessEntities, linked when the editor loads it.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public SilverBusinessEntityEditModel SilverBusinessEntity { get; set; }

    // What the editor does not change (extended methods...), written back as it was read.
    [XmlAnyElement, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlElement[] OtherElements { get; set; }
}

public class SilverBusinessEntities
{
    public SilverBusinessEntity SilverBusinessEntity { get; set; }
}

public class SilverBusinessEntity
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("behaviour")]
    public string Behaviour { get; set; }

    [XmlAttribute("detailsPageLayout")]
    public string DetailsPageLayout { get; set; }
}

public class SubController
{
    [XmlAttribute("id")]
    public string Id { get; set; }

    // The controller whose list the sub-controller shows.
    [XmlAttribute("businessController")]
    public string BusinessController { get; set; }

    public MethodCallerAction VisibilityMethodAction { get; set; }

    // What the editor does not change (the list shown, the Where constraints), written back as it was read.
    [XmlAnyAttribute, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlAttribute[] OtherAttributes { get; set; }

    [XmlAnyElement, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlElement[] OtherElements { get; set; }
}

public class EventTriggers
{
    [XmlElement("EventTrigger")]
    public List<EventTrigger> EventTrigger { get; set; } = new();
}

public class EventTrigger
{
    [XmlAttribute("triggerId")]
    public string TriggerId { get; set; }
}
