using System.Xml.Serialization;
using Silver.Models.EditModel.BusinessEntity;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.BusinessEnitytList;

// The <BusinessEntityList> element of <BusinessEntityLists> in the solution XML.
[XmlRoot("BusinessEntityList")]
public class BusinessEntityListEditModel : BaseEditModel
{
    private string editedName;

    [XmlAttribute("name")]
    public string Name { get; set; }

    // Identifies the definition among the references of a dependency analysis; names are unique per kind.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string Id => "BusinessEntityList:" + Name;

    // The name being edited in the designer; saving renames the list to it. Until edited it is the name.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string EditedName
    {
        get => editedName ?? Name;
        set => editedName = value;
    }

    [XmlAttribute("version")]
    public string Version { get; set; }

    [XmlAttribute("businessEntityName")]
    public string BusinessEntityName { get; set; }

    // Where an entity of the list leads, e.g. "/customer/$$Local:Customer.Properties.CustomerId$$".
    [XmlAttribute("navigationUrl")]
    public string NavigationUrl { get; set; }

    // The id of the card (BeCard) the list shows its entities with.
    [XmlAttribute("cardTemplate")]
    public string CardTemplate { get; set; }

    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public BusinessEntityEditModel BusinessEntity { get; set; }
}
