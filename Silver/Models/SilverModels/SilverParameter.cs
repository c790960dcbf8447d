/*
 * Parameter models that action settings store. Each SilverParameter names a text Value, tags it
 * with a SilverParameterType kind, and may also carry int, double or date values. SilverParameters
 * groups them, and SilverButtonStyle holds a button's text, icon and class.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Silver.Models.SilverModels;

public enum SilverParameterType
{
    Static,
    Constant,
    Value,
    String,
    IntValue,
    Variable,
    ActionParameter,
    DynamicVariable,
    IndexVariable,
    IncomingVariables,
    /// <summary>
    /// IncomingData has the same value as IncomingVariables, so comparisons and switches can't tell
    /// the two apart; Local continues the count right after them.
    /// </summary>
    IncomingData = IncomingVariables,
    Local,
    Parameter,
    ParameterTemplate,
    ListParameter,
    IdReference,
    Expression,
    Computed,
    Custom,
    Globals,
    Environment,
    Security,
    Query,
    Url,
    FileText,
    DataValue,
    ValueEvaluator,
    Property,
    SbeProperty,
    BusinessEntityParameter,
    BusinessEntityProperty,
    BusinessEntityVariable,
    Class,
    Action,
    All
}

public class SilverParameter
{
    public string Name { get; set; }

    public string Value { get; set; }

    public SilverParameterType ParameterType { get; set; }

    public int? IntValue { get; set; }

    public double? DoubleValue { get; set; }

    public DateTime? DateTimeValue { get; set; }

    // The evaluated value while an action runs; not persisted.
    [JsonIgnore, XmlIgnore]
    public dynamic Result { get; set; }
}

public class SilverParameters
{
    /// <summary>
    /// Observable, so a bound view sees items added or removed; it starts empty, not null.
    /// </summary>
    public ObservableCollection<SilverParameter> Parameters { get; set; } = new();
}

public class SilverButtonStyle
{
    public string ButtonText { get; set; }

    public string Icon { get; set; }

    public string ButtonClass { get; set; }

    public bool IconFirst { get; set; }

    public bool IconOnly { get; set; }
}
