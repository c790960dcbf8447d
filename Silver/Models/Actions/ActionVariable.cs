namespace Silver.Models.Actions;

// A variable with its value while a flow runs: an action's output, or a copy of it handed to the following actions.
public class ActionVariable
{
    public ActionVariable()
    {
    }

    // An unprefixed copy of the declared variable (the value an action hands on).
    public ActionVariable(IAction action, ActionVariableMeta meta) : this(action, meta, null)
    {
    }

    // prefix: how the variable is reached ("Local", "Parameter", "Cascaded", "Index"); the name becomes "<prefix>:<name>".
    public ActionVariable(IAction action, ActionVariableMeta meta, string prefix)
    {
        ID = meta?.ID;
        Name = string.IsNullOrEmpty(prefix) ? meta?.Name : prefix + ":" + meta?.Name;
        LocalName = meta?.LocalName;
        Type = meta?.Type;
        ParameterID = meta?.ParameterId;
        BusinessEntityValue = meta?.BusinessEntityValue;
        FileType = meta?.FileType;
        SourceActionID = meta?.SourceActionId ?? action?.ActionId;
        SourceAction = meta?.SourceAction ?? SourceOf(action);
    }

    public ActionVariable(IAction action, string name, object value, ActionVariableTypes type)
    {
        ID = action?.ActionId + ":" + name;
        Name = name;
        LocalName = name;
        Variable = value;
        Type = type;
        SourceActionID = action?.ActionId;
        SourceAction = SourceOf(action);
    }

    // Shared by every copy of the same declared variable.
    public string ID { get; set; }

    public string Name { get; set; }

    public string LocalName { get; set; }

    public object Variable { get; set; }

    public ActionVariableTypes? Type { get; set; }

    public string TypeString { get; set; }

    public string SourceActionID { get; set; }

    public string SourceAction { get; set; }

    public string ParameterID { get; set; }

    public string BusinessEntityValue { get; set; }

    public string FileType { get; set; }

    private static string SourceOf(IAction action) => action == null ? null : action.DisplayName + ":" + action.Name;
}
