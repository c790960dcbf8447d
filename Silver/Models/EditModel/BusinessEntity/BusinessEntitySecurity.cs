using System.Xml.Serialization;
using Silver.Models.Actions;

namespace Silver.Models.EditModel.BusinessEntity;

// Method actions that decide whether the user may create, read, update or delete the business entity.
public class BusinessEntitySecurity
{
    // "true", "false" or "Method" (the method decides), as the runtime reads them.
    [XmlAttribute("create")]
    public string Create { get; set; }

    [XmlAttribute("retrieve")]
    public string Retrieve { get; set; }

    [XmlAttribute("update")]
    public string Update { get; set; }

    [XmlAttribute("delete")]
    public string Delete { get; set; }

    public MethodCallerAction CreateMethod { get; set; }

    public MethodCallerAction RetrieveMethod { get; set; }

    public MethodCallerAction UpdateMethod { get; set; }

    public MethodCallerAction DeleteMethod { get; set; }
}
