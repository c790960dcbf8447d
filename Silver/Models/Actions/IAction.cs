using Silver.Core;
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
}

// An action with a second exit (false branch, cancel button, loop body).
public interface IDoubleExitAction
{
    IAction SecondAction { get; set; }
}

// The root of a flow: user, event, method or background action.
public interface IStartingAction
{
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

    // Id of the variable an update item overwrites.
    string TargetVariable { get; set; }

    SilverParameter Input { get; set; }

    bool IsUpdate { get; set; }
}
