using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Silver.Models.SilverModels;

namespace Silver.Models.Actions;

public enum ActionVariableTypes
{
    Undefined,
    String,
    Strings,
    Text,
    Number,
    Numbers,
    Boolean,
    BoolVariable,
    DateTime,
    Color,
    Select,
    Json,
    Xml,
    Base64,
    Token,
    Array,
    List,
    Object,
    Objects,
    DynamicObject,
    Data,
    DataRow,
    DataTable,
    File,
    FileCollection,
    Attachment,
    Image,
    ImageFormat,
    UploadedFile,
    UploadedFileBytes,
    UploadedFileStream,
    FormData,
    FormDataItem,
    FormFile,
    FormFileCollection,
    FormPictureFile,
    BusinessEntity,
    BusinessEntityList,
    BusinessEntityFieldValue,
    ThisEntity,
    AutoThisEntity,
    Contextual,
    Item,
    ItemCollection,
    ItemCollectionItem,
    DatabaseItem,
    Embedding,
    Calculable,
    LiteralValue,
    CopyParameters,
    Custom,
    Note,
    Guid,
    OledbImage,
    Action,

    // The names the method evaluator uses for the same types.
    [EnumMember(Value = nameof(Number))]
    Nr = Number,
    [EnumMember(Value = nameof(Boolean))]
    Bool = Boolean,
    [EnumMember(Value = nameof(DateTime))]
    Date = DateTime,
    [EnumMember(Value = nameof(Object))]
    Other = Object,
    [EnumMember(Value = nameof(BusinessEntity))]
    Entity = BusinessEntity
}

// How a variable reaches an action: produced by the action itself, from the previous action only (Parameter),
// from any earlier action (Cascaded) or from the enclosing loop (Index).
public enum ActionVariableAccessType
{
    Local,
    Parameter,
    Cascaded,
    Index
}

public class ActionVariableMeta
{
    public ActionVariableMeta()
    {
    }

    public ActionVariableMeta(IAction action)
    {
        SourceActionId = action?.ActionId;
        SourceAction = action == null ? null : action.DisplayName + ":" + action.Name;
    }

    public ActionVariableMeta(IAction action, string name, string localName, string variable, ActionVariableTypes type)
        : this(action)
    {
        Name = name;
        LocalName = localName;
        Variable = variable;
        Type = type;
    }

    public string ID { get; set; }

    [JsonIgnore, XmlIgnore, System.Text.Json.Serialization.JsonIgnore]
    public string Id { get => ID; set => ID = value; }

    public string Name { get; set; }

    public string Description { get; set; }

    // The name of the value inside the action that produces it (e.g. "LocalBusinessEntity").
    public string LocalName { get; set; }

    // Which value of the producing action this is (e.g. "Name", "Success", "BusinessEntityVariable").
    public string Variable { get; set; }

    public string Source { get; set; }

    public string SourceAction { get; set; }

    public string SourceActionId { get; set; }

    public string ParameterId { get; set; }

    public ActionVariableTypes? Type { get; set; }

    public ActionVariableAccessType AccessType { get; set; }

    public string BusinessEntityName { get; set; }

    public string BusinessEntityValue { get; set; }

    public string LookupName { get; set; }

    public string FileType { get; set; }

    public bool RequiresType { get; set; }

    public bool MainValue { get; set; }

    public bool IsRequired { get; set; }

    public bool CanEditName { get; set; }

    public SilverParameter DefaultValue { get; set; }

    // For a count variable: the local name of the collection it counts (set when the action finishes).
    public string CountSourceLocalName { get; set; }

    public string ParseMode { get; set; }

    public string ParseValue { get; set; }

    public ParserDataTableDataRowResults? ParserDataTableDataRowType { get; set; }

    public ParserDataTableOperationResults? ParserDataTableOperationType { get; set; }

    // The token that refers to this variable in parameter values, e.g. "$$Cascaded:Customer$$".
    [JsonIgnore, XmlIgnore]
    public string VariableName => "$$" + AccessType + ":" + Name + "$$";

    public bool IsVariableCollection() => Type is ActionVariableTypes.Strings or ActionVariableTypes.Numbers
        or ActionVariableTypes.Array or ActionVariableTypes.List or ActionVariableTypes.Objects
        or ActionVariableTypes.DataTable or ActionVariableTypes.FileCollection or ActionVariableTypes.FormFileCollection
        or ActionVariableTypes.BusinessEntityList or ActionVariableTypes.ItemCollection;

    // The method input types whose default value the method input resolver can check.
    public static bool SupportsMethodInputDefault(ActionVariableTypes? type) => type is ActionVariableTypes.Text
        or ActionVariableTypes.Select or ActionVariableTypes.Number or ActionVariableTypes.Json or ActionVariableTypes.Xml;

    internal ActionVariableMeta Copy() => (ActionVariableMeta)MemberwiseClone();
}

// A variable bound to a value: a method caller's argument or a return action's result.
public class ActionVariableDynamicMeta : ActionVariableMeta
{
    public ActionVariableDynamicMeta()
    {
    }

    public ActionVariableDynamicMeta(IAction action) : base(action)
    {
    }

    public SilverParameter Parameter { get; set; }
}
