using System.Runtime.Serialization;

namespace Silver.Models.Actions.Compact;

public enum ActionCompactNodeType
{
    None,
    User,
    Event,
    Method,
    Background,
    Input,
    SetVariable,
    If,
    WhileLoop,
    Loop,
    BreakLoop,
    ContinueLoop,
    Alert,
    Confirm,
    MethodCaller,
    Return,
    GetEntity,
    GetEntityList,
    GetLookup,
    CreateEntity,
    UpdateEntity,
    UpdateEntityList,
    UpdateEntityForm,
    DeleteEntity,
    DeleteEntityList,
    CreateEntityForm,
    LoadFile,
    SaveFile,
    Download,
    DataParser,
    Convertor,
    Export,
    Toast,
    Navigation,
    Delay,
    Reload,
    Loading,
    SendMail,
    Refresh,
    WebService
}

public enum ActionCompactSpecificationScope
{
    None,
    Xml,
    MainAndMethods,
    SolutionComponent
}

// The numeric order is the sort order of a node's outputs.
public enum ActionCompactOutputScope
{
    None,
    Parameter,
    Cascaded
}

// Always must stay 0: the serializer omits defaults, and the user converter accepts only Always.
public enum ActionCompactAvailability
{
    Always
}

public enum ActionCompactSetVariableType
{
    Unknown,
    Text,
    Number,
    DateTime,
    Boolean
}

// The converters spell some operators three ways; the later spellings are aliases of the first.
// Enum.ToString may return an alias name, so each alias carries the first name for YamlDotNet to write;
// any of the names is read.
public enum ActionCompactConditionOperator
{
    EqualTo,
    NotEqualTo,
    GreaterThan,
    GreaterThanOrEqualTo,
    LessThan,
    LessThanOrEqualTo,
    Contains,
    NotContains,
    StartsWith,
    EndsWith,
    IsNull,
    IsNotNull,

    [EnumMember(Value = nameof(GreaterThanOrEqualTo))]
    GreaterOrEqualTo = GreaterThanOrEqualTo,
    [EnumMember(Value = nameof(LessThanOrEqualTo))]
    LessOrEqualTo = LessThanOrEqualTo,

    [EnumMember(Value = nameof(EqualTo))]
    Equals = EqualTo,
    [EnumMember(Value = nameof(NotEqualTo))]
    NotEquals = NotEqualTo,
    [EnumMember(Value = nameof(GreaterThanOrEqualTo))]
    GreaterThanOrEqual = GreaterThanOrEqualTo,
    [EnumMember(Value = nameof(LessThanOrEqualTo))]
    LessThanOrEqual = LessThanOrEqualTo
}

public enum ActionCompactConditionDataType
{
    String,
    Int,
    Boolean,
    Float,
    DateTime,
    Date,
    Time,
    Guid,
    OleDbImage
}

// Mapped to and from InputActionTypes by member name.
public enum ActionCompactInputType
{
    None,
    TextInput,
    EmailInput,
    PasswordInput,
    NumericInput,
    DecimalInput,
    CalendarInput,
    DropDownInput,
    ButtonGroupInput,
    ListInput,
    CheckBoxInput,
    SingleCheckBoxInput,
    FileUploadInput,
    ColorInput,
    CreditCardInput,
    ExpiryDateInput,
    HiddenInput,
    MaskedInput,
    MultiTextPhoneInput,
    RichtextEditorInput,
    MultilineTextInput,
    Slider,
    Switch,
    Color,
    Calendar,
    DateTimePicker,
    FileUpload,
    CheckBoxList,
    ListBox,
    DropDownList,
    Parameter,
    Integer,
    Decimal
}
