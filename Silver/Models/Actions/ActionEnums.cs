/*
 * Declares the option sets that action settings choose from: input controls, text, number and date
 * operations, data kinds, parser result shapes, converter output, and web request methods and
 * content types. The enums hold no logic. Each member takes its declared position as its value,
 * counting from 0, so inserting or reordering members changes the number that each existing name
 * stands for.
 */
namespace Silver.Models.Actions;

/// <summary>
/// ActionCompactInputType carries these same member names but starts with None and orders them
/// differently, so TextInput is 0 here and 1 there; only a mapping by name keeps the two enums in
/// step.
/// </summary>
public enum InputActionTypes
{
    TextInput,
    NumericInput,
    DecimalInput,
    CalendarInput,
    DropDownInput,
    ButtonGroupInput,
    ListInput,
    FileUploadInput,
    EmailInput,
    PasswordInput,
    ColorInput,
    CreditCardInput,
    ExpiryDateInput,
    HiddenInput,
    MaskedInput,
    MultiTextPhoneInput,
    RichtextEditorInput,
    MultilineTextInput,
    CheckBoxInput,
    SingleCheckBoxInput,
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

public enum SetTextVariableOperationsTypes
{
    Replace,
    ToLower,
    ToUpper,
    Trim,
    TrimStart,
    TrimEnd
}

public enum SetNumberVariableOperationsTypes
{
    round,
    roudup,
    rounddown
}

public enum SetDateTimeVariableOperationType
{
    AddYear,
    AddMonth,
    AddDay,
    AddHour,
    AddMin,
    AddSec,
    Date,
    Time,
    Year,
    Month,
    Week,
    Day
}

public enum SetDateTimeInputType
{
    DateTime,
    IncomingVar
}

public enum BooleanInputType
{
    Constant,
    Or
}

public enum TargetType
{
    ID,
    Lookup
}

public enum CachingType
{
    None,
    UserBased
}

public enum LoadingFileTypes
{
    File,
    Directory,
    FilesInList
}

public enum ActionDataTypes
{
    Text,
    Json,
    Xml,
    Html,
    Base64,
    File,
    Bit,
    Byte,
    Int8,
    Int16,
    Int32,
    Int64,
    Decimal
}

public enum DataParserInputTypes
{
    Json,
    Xml,
    Regex,
    DataTable,
    File
}

public enum ParserJsonResultType
{
    String,
    Strings,
    Number,
    Numbers,
    Data,
    Boolean,
    Token,
    Array
}

public enum ParserXmlResultTypes
{
    String,
    Strings,
    Number,
    Numbers,
    Data,
    Boolean,
    OuterXml,
    OuterXmls
}

public enum ParserRegexResultTypes
{
    String,
    Strings,
    Number,
    Numbers,
    Data,
    Boolean,
    Array
}

/// <summary>
/// ActionVariableMeta holds nullable properties of ParserDataTableDataRowResults and
/// ParserDataTableOperationResults, so a variable can carry either choice, and the None member of
/// the operation enum is a real value, distinct from the property being null.
/// </summary>
public enum ParserDataTableResultTypes
{
    DataRow,
    DataRows,
    Operation
}

public enum ParserDataTableOperationResults
{
    None,
    Sum,
    Average,
    Min,
    Max,
    Median,
    Mode
}

public enum ParserDataTableDataRowResults
{
    First,
    Last,
    Index
}

public enum ConvertorOutputType
{
    Image,
    PDF,
    Word,
    Zip
}

public enum ConvertorOrientation
{
    Portrait,
    Landscape
}

public enum WebServiceMethods
{
    Get,
    Post,
    Put,
    Patch,
    Delete
}

public enum RequestContentType
{
    Json,
    Xml,
    Text,
    FormMultipart,
    OctetStream
}

public enum ResponseContentType
{
    Json,
    Xml,
    Text,
    Html,
    Binary,
    Document,
    Image,
    Audio,
    Video,
    Archive
}
