using System.Collections.ObjectModel;
using Silver.Models.SilverModels;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Silver.Models.EditModel.CopyAction;

// One AND group of conditions; a list of groups forms an OR.
public class ConstraintsEditModel
{
    public ObservableCollection<ConstraintEditModel> Constraint { get; set; } = new();

    // Whether every condition held when last evaluated; not persisted.
    [JsonIgnore, XmlIgnore]
    public bool Result { get; set; }
}

public class ConstraintEditModel
{
    public string PropertyName { get; set; }

    // "EQ", "NE", "GT", "GE", "LT", "LE", "Contains", "NotContains", "StartsWith", "EndsWith", "IsNull", "IsNotNull"
    public string Operator { get; set; }

    // "string", "int", "boolean", "float", "datetime", "date", "time", "guid", "oledbimage"
    public string DataType { get; set; }

    public string BasementDomain { get; set; }

    public string BasementDomainIdentifier { get; set; }

    public SilverParameter PropertyParameter { get; set; }

    public SilverParameter PropertyValueParameter { get; set; }

    // The evaluated values of PropertyParameter and PropertyValueParameter, set when the condition is checked.
    public string PropertyValue { get; set; }

    public string ParamValue { get; set; }

    [JsonIgnore, XmlIgnore]
    public bool Result { get; set; }
}
