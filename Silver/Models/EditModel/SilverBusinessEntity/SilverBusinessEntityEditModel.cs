using System.Xml;
using System.Xml.Serialization;
using Silver.Models.EditModel.BusinessEnitytList;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.Controller;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.SilverBusinessEntity;

// The <SilverBusinessEntity> element of <SilverBusinessEntities> in the solution XML.
[XmlRoot("SilverBusinessEntity")]
public class SilverBusinessEntityEditModel : BaseEditModel
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("businessEntityName")]
    public string BusinessEntityName { get; set; }

    [XmlAttribute("silverBusinessEntityListName")]
    public string SilverBusinessEntityListName { get; set; }

    public MainList MainList { get; set; }

    // Further lists of the entity that the controller links to.
    public LinkedLists LinkedLists { get; set; }

    // Back-references linked when the editor loads the silver business entities.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public BusinessEntityEditModel BusinessEntity { get; set; }

    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public BusinessEntityListEditModel BusinessEntityList { get; set; }

    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public BusinessControllerEditModel SilverBusinessController { get; set; }

    // What the editor does not change (the display text...), written back as it was read.
    [XmlAnyAttribute, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlAttribute[] OtherAttributes { get; set; }
}

public class MainList
{
    public BusinessEntityList BusinessEntityList { get; set; }
}

public class BusinessEntityList
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("baseListName")]
    public string BaseListName { get; set; }

    [XmlAttribute("gridTemplate")]
    public string GridTemplate { get; set; }
}
