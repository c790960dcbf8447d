using System.Xml;
using System.Xml.Serialization;
using Silver.Models.Actions;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.BusinessEntity;

public class Label
{
    [XmlAttribute("labelText")]
    public string LabelText { get; set; }

    public MethodCallerAction AlwaysShowHeaderMethod { get; set; }

    // What the editor does not change (header text, icon, navigation URL...), written back as it was read.
    [XmlAnyAttribute, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlAttribute[] OtherAttributes { get; set; }
}

public class Input
{
    [XmlAttribute("readOnly")]
    public string ReadOnly { get; set; }

    [XmlAttribute("showOnAddNew")]
    public bool ShowOnAddNew { get; set; }

    [XmlAttribute("showOnUpdate")]
    public bool ShowOnUpdate { get; set; }

    public MethodCallerAction ReadOnlyMethod { get; set; }

    // What the editor does not change (isCurrency...), written back as it was read.
    [XmlAnyAttribute, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlAttribute[] OtherAttributes { get; set; }
}

public class Domain
{
    public ESCRepository ESCRepository { get; set; }

    public ESERepository ESERepository { get; set; }
}

public class ESCRepository
{
    [XmlAttribute("termID")]
    public string TermID { get; set; }
}

public class ESERepository
{
    [XmlAttribute("termID")]
    public string TermID { get; set; }
}

public class Search
{
    [XmlAttribute("searchField")]
    public string SearchField { get; set; }

    public MethodCallerAction SearchFieldMethod { get; set; }

    // What the editor does not change (the default search value and operator...), written back as it was read.
    [XmlAnyAttribute, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlAttribute[] OtherAttributes { get; set; }
}

public class List
{
    [XmlAttribute("listColumnField")]
    public string ListColumnField { get; set; }

    public MethodCallerAction ListColumnFieldMethod { get; set; }
}

// Where a property's value comes from on add and update ("Constant:...", "BasementCall:...").
public class Source
{
    [XmlAttribute("identifier")]
    public string Identifier { get; set; }

    [XmlAttribute("onAddNew")]
    public bool OnAddNew { get; set; }

    [XmlAttribute("onUpdate")]
    public bool OnUpdate { get; set; }

    [XmlAttribute("isSignature")]
    public bool IsSignature { get; set; }

    public MethodCallerAction IdentifierMethod { get; set; }

    public MethodCallerAction DefaultValueMethod { get; set; }

    // What the editor does not change (default value, dynamic identifier...), written back as it was read.
    [XmlAnyAttribute, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public XmlAttribute[] OtherAttributes { get; set; }
}
