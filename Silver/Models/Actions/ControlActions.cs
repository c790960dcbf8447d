using Silver.Core;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Silver.Models.Actions;

// Action (the first exit) runs when any AND group holds, SecondAction otherwise.
public class IfAction : DoubleExitAction
{
    public List<ConstraintsEditModel> OrConstraint { get; set; } = new();

    public IAction ThirdAction { get; set; }

    // The outcome of the conditions in the current run.
    [JsonIgnore, XmlIgnore]
    public bool Result { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(Local("IfResult", "IfResult", ActionVariableTypes.Boolean));
        return variables;
    }

    protected internal override IEnumerable<IAction> GetFollowingActions() => [Action, SecondAction, ThirdAction];

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        if (this is not WhileLoopAction && (OrConstraint.Count == 0 || OrConstraint.Any(group => group?.Constraint == null || group.Constraint.Count == 0)))
        {
            errors.Add(Problem("every condition group needs at least one condition, and at least one group is required."));
        }

        return errors;
    }
}

// Runs SecondAction (the body) while the conditions hold, then Action.
public class WhileLoopAction : IfAction
{
    // Set by a break action inside the body; the loop resets it.
    [JsonIgnore, XmlIgnore]
    public bool Break { get; set; }
}

// Runs SecondAction (the body) once for each item of the variable LoopTarget, then Action.
public class LoopAction : DoubleExitAction
{
    public string LoopTarget { get; set; }

    public string LoopType { get; set; }

    // Set by a break or continue action inside the body; the loop resets them.
    [JsonIgnore, XmlIgnore]
    public bool Break { get; set; }

    [JsonIgnore, XmlIgnore]
    public bool Continue { get; set; }

    // The index variables of the current iteration.
    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> IndexVariables { get; set; } = new();

    // This loop and the loops that enclose it, innermost first.
    public void GetLoopsInChain(ref List<LoopAction> loops)
    {
        loops ??= new();
        for (object node = this; node is BaseAction action; node = action.Parent)
        {
            if (action is LoopAction loop && !loops.Contains(loop))
            {
                loops.Add(loop);
            }
        }
    }

    // The body sees the loop's index variables besides those of enclosing loops.
    protected override IEnumerable<ActionVariableMeta> GetIndexVariablesFor(IAction child) =>
        child == SecondAction ? IncomingIndexVariablesMeta.Concat(OutgoingIndexVariablesMeta) : IncomingIndexVariablesMeta;

    protected override IEnumerable<(string Field, string VariableId)> GetVariableReferences()
    {
        yield return (nameof(LoopTarget), LoopTarget);
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        if (string.IsNullOrWhiteSpace(LoopTarget))
        {
            errors.Add(Problem("a loop target variable is required."));
        }

        return errors;
    }
}

// Leaves or continues the loop LoopTarget (an action id), which must enclose this action.
public abstract class LoopControlAction : BaseAction
{
    public string LoopTarget { get; set; }

    // Marks the enclosing loop loopTarget (an action id) to stop (break) or to go on with its next item (continue).
    public void SetParentLoopToBreak(string loopTarget)
    {
        for (object parent = Parent; parent is BaseAction action; parent = action.Parent)
        {
            if (action is LoopAction loop && action.ActionId == loopTarget)
            {
                if (this is ContinueLoop)
                {
                    loop.Continue = true;
                }
                else
                {
                    loop.Break = true;
                }

                return;
            }

            if (action is WhileLoopAction whileLoop && action.ActionId == loopTarget)
            {
                // A continue needs no flag: the body has returned and the loop tests its conditions again.
                whileLoop.Break = this is not ContinueLoop;
                return;
            }
        }
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        if (string.IsNullOrWhiteSpace(LoopTarget))
        {
            errors.Add(Problem("the loop to control is required."));
        }
        else if (!IsInsideLoop())
        {
            errors.Add(Problem($"action '{LoopTarget}' is not a loop that contains this action."));
        }

        return errors;
    }

    private bool IsInsideLoop()
    {
        for (object parent = Parent; parent is BaseAction action; parent = action.Parent)
        {
            if (action.ActionId == LoopTarget)
            {
                return action is LoopAction or WhileLoopAction
                    && ((IDoubleExitAction)action).SecondAction?.GetAllChildActions().Contains(this) == true;
            }
        }

        return false;
    }
}

public class BreakLoop : LoopControlAction
{
}

public class ContinueLoop : LoopControlAction
{
}

public class AlertAction : BaseAction
{
    public SilverParameter Title { get; set; }

    public SilverParameter Message { get; set; }

    public SilverButtonStyle ConfirmButtonStyle { get; set; }
}

// Action runs on confirm, SecondAction on discard.
public class ConfirmAction : AlertAction, IDoubleExitAction
{
    public SilverButtonStyle DiscardButtonStyle { get; set; }

    public string FirstActionLabel { get; set; }

    public string SecondActionLabel { get; set; }

    public IAction SecondAction { get; set; }

    protected internal override IEnumerable<IAction> GetFollowingActions() => [Action, SecondAction];
}

// Calls a method action with arguments and maps its return values to local variables.
public class MethodCallerAction : ResultAction, ISetupDepandantAction
{
    public string MethodId { get; set; }

    public string MethodName { get; set; }

    public bool WaitForCompletion { get; set; }

    public bool IsActive { get; set; }

    public List<ActionVariableDynamicMeta> RequiredParameters { get; set; } = new();

    public List<ActionVariableMeta> ReturnParameters { get; set; } = new();

    // A copy through JSON, as the method evaluator runs it.
    public new MethodCallerAction Clone(JsonSerializerSettings settings) => (MethodCallerAction)base.Clone(settings);

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.AddRange(ReturnParameters.Select(LocalCopy));
        return variables;
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        if (string.IsNullOrWhiteSpace(MethodId))
        {
            errors.Add(Problem("a method id is required."));
        }

        if (!WaitForCompletion && ReturnParameters.Count > 0)
        {
            errors.Add(Problem("a method caller with return values must wait for completion."));
        }

        if (ReturnParameters.Count(parameter => parameter.MainValue) > 1)
        {
            errors.Add(Problem("more than one return value is selected as the result."));
        }

        return errors;
    }
}

// Ends a method and hands back its return values.
public class ReturnAction : BaseAction
{
    public List<ActionVariableDynamicMeta> ReturnParameters { get; set; } = new();

    // The values handed back by the current run.
    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> ReturnResults { get; set; } = new();

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        if (ReturnParameters.Any(parameter => string.IsNullOrWhiteSpace(parameter.Name)))
        {
            errors.Add(Problem("every return value needs a name."));
        }

        return errors;
    }
}
