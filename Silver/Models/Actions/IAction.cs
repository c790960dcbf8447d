using Silver.Core;
using Silver.Models.EditModel;
using Silver.Models.SilverModels;

namespace Silver.Models.Actions;

public interface IAction
{
    string ActionId { get; set; }

    string Name { get; set; }

    string Description { get; set; }

    string DisplayName { get; }

    // The next action.
    IAction Action { get; set; }

    List<ActionVariableMeta> IncomingVariableMeta { get; set; }

    List<ActionVariableMeta> IncomingCascadedVariablesMeta { get; set; }

    List<ActionVariableMeta> IncomingIndexVariablesMeta { get; set; }

    List<ActionVariableMeta> OutgoingVariablesMeta { get; set; }

    List<ActionVariableMeta> OutgoingCascadedVariablesMeta { get; set; }

    List<ActionVariableMeta> OutgoingIndexVariablesMeta { get; set; }

    List<ActionVariableMeta> GetLocalVariables();

    void PassOnVariables(
        List<ActionVariableMeta> incoming,
        List<ActionVariableMeta> incomingCascaded,
        List<ActionVariableMeta> incomingIndex);

    List<SilverActionResult> ValidateAll();

    List<IAction> GetAllChildActions();

    IEnumerable<T> GetChildrenOfType<T>();

    IAction GetActionById(string actionId);

    // Debugger stops before and after the action runs.
    bool PreActionBreakpoint { get; set; }

    bool PostActionBreakpoint { get; set; }

    // The values of a run (not persisted): the action's own outputs and the variables handed to it.
    List<ActionVariable> LocalVariables { get; set; }

    List<ActionVariable> IncomingVariable { get; set; }

    List<ActionVariable> IncomingCascadedVariables { get; set; }

    List<ActionVariable> IncomingIndexVariables { get; set; }

    List<ActionVariable> OutgoingCascadedVariables { get; set; }

    // Where the run is stopped at a breakpoint, while it is.
    BreakpointPosition? BreakpointPosition { get; set; }

    List<ActionVariable> GetIncomingVariables();

    List<ActionVariable> GetAllVariables();

    // Sets the value of the variable with this id in this action and in every action after it.
    void UpdateVariable(string variableId, object value);

    // Clears the outputs of this action and the actions after it (before a loop body runs again).
    void CleanLocalVariables();

    // Hands the index variables of a loop iteration to this action and the actions after it.
    void PassOnIndexVariables(List<ActionVariable> indexVariables);

    // Shares a change tracker with the other parts of the solution's configurations.
    void AttachTracker(ChangeTracker tracker, bool forceAttach = false);
}

// An action with a second exit (false branch, cancel button, loop body).
public interface IDoubleExitAction
{
    IAction SecondAction { get; set; }
}

// The root of a flow: user, event, method or background action.
public interface IStartingAction
{
    string ActionId { get; set; }

    string GroupName { get; set; }

    string AiSummary { get; set; }

    bool Published { get; set; }
}

// An action that reports success and an error message, and may stop the flow on failure.
public interface ICancelOnErrorAction
{
    bool CancelOnError { get; set; }

    bool SuccessStatus { get; set; }

    string ErrorMessage { get; set; }
}

// An action that reports whether it found a result.
public interface IActionResultFound
{
    bool ResultFoundStatus { get; set; }
}

public interface IInputSettings
{
}

public interface ISetVariableItem
{
    string SetVariableID { get; set; }

    // The id of the output the item's variable is handed on as (for an update item, the variable it overwrites); the action sets it.
    string TargetVariableMetaId { get; set; }

    // Id of the variable an update item overwrites.
    string TargetVariable { get; set; }

    SilverParameter Input { get; set; }

    bool IsUpdate { get; set; }
}
