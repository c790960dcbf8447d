namespace Silver.Models.Actions;

// The variable type of each data type name (lower case), e.g. the data type of a web-service response.
public static class ActionVariables
{
    public static IReadOnlyDictionary<string, ActionVariableTypes> Variables { get; } =
        new Dictionary<string, ActionVariableTypes>(StringComparer.OrdinalIgnoreCase)
        {
            ["json"] = ActionVariableTypes.Json,
            ["xml"] = ActionVariableTypes.Xml,
            ["txt"] = ActionVariableTypes.String,
            ["html"] = ActionVariableTypes.String,
            ["bin"] = ActionVariableTypes.Data,
            ["document"] = ActionVariableTypes.Data,
            ["image"] = ActionVariableTypes.Data,
            ["audio"] = ActionVariableTypes.Data,
            ["video"] = ActionVariableTypes.Data,
            ["zip"] = ActionVariableTypes.Data
        };
}
