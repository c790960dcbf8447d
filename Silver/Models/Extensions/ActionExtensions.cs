using Silver.Models.Actions;

namespace Silver.Models.Extensions;

/// <summary>
/// Returns local outputs first, then incoming, cascaded and index variables, in that order. A null
/// list adds nothing, and the result is never null.
/// </summary>
public static class ActionExtensions
{
    // Every variable an action can name: its own outputs and those handed to it from earlier actions and loops.
    public static List<ActionVariableMeta> GetAllActionVariableMetas(this IAction action) =>
        (action.GetLocalVariables() ?? new())
            .Concat(action.IncomingVariableMeta ?? new())
            .Concat(action.IncomingCascadedVariablesMeta ?? new())
            .Concat(action.IncomingIndexVariablesMeta ?? new())
            .ToList();
}
