/*
 * Defines the actions that start a flow: a button on an entity, a controller event, a callable
 * method, and a scheduled or queued job. The button and event actions add a local variable for the
 * entity they run on through BusinessEntityVariable, while a method adds a local copy of each
 * declared input. UserAction also forwards its incoming variables to its visibility and enable
 * methods and checks that those give one Boolean. MethodAction rejects input defaults that refer
 * to other inputs, since those defaults are resolved before any input exists.
 */
using System.Text.RegularExpressions;
using Silver.Core;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Models.Actions;

// Runs from a button on an entity of the target controller.
public class UserAction : BaseAction, IStartingAction
{
    public string AiSummary { get; set; }

    public bool Published { get; set; }

    public string GroupName { get; set; }

    // Only one run at a time, and it cannot be cancelled by the user.
    public bool SingleRun { get; set; }

    public string TargetController { get; set; }

    public SilverParameter DisplayLabel { get; set; } = new();

    public SilverButtonStyle ButtonStyle { get; set; } = new();

    public bool AllowBulk { get; set; }

    public bool AllowCancel { get; set; }

    public string ActionRunType { get; set; }

    public ConstraintsEditModel VisibleConstraints { get; set; } = new();

    public ConstraintsEditModel EnableConstraints { get; set; } = new();

    public MethodCallerAction VisibilityMethod { get; set; }

    public MethodCallerAction EnableMethod { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(Local("DisplayLabel", "DisplayLabel", ActionVariableTypes.String));
        variables.Add(BusinessEntityVariable(this, TargetController));
        return variables;
    }

    public override void PassOnVariables(
        List<ActionVariableMeta> incoming,
        List<ActionVariableMeta> incomingCascaded,
        List<ActionVariableMeta> incomingIndex)
    {
        base.PassOnVariables(incoming, incomingCascaded, incomingIndex);
        // Each method receives new lists built from this action's incoming metadata, so adding to
        // or removing from them in the method does not change this action's lists. A null method
        // is skipped.
        VisibilityMethod?.PassOnVariables(IncomingVariableMeta.ToList(), IncomingCascadedVariablesMeta.ToList(), IncomingIndexVariablesMeta.ToList());
        EnableMethod?.PassOnVariables(IncomingVariableMeta.ToList(), IncomingCascadedVariablesMeta.ToList(), IncomingIndexVariablesMeta.ToList());
    }

    // A visibility or enable method must give one Boolean: its only Boolean return value, or the one the caller selects.
    public static void ValidateBooleanMethodCaller(SilverActionResult result, MethodCallerAction methodCaller, string propertyName,
        List<ActionVariableMeta> returnVariables)
    {
        static bool IsBoolean(ActionVariableTypes? type) => type is ActionVariableTypes.Bool or ActionVariableTypes.Boolean;

        // A null list counts as no return values, and so as zero Booleans. Both the Bool and the
        // Boolean types count.
        int booleans = (returnVariables ?? new()).Count(variable => IsBoolean(variable.Type));
        string message = null;
        // Exactly one Boolean needs no selection. With several, the caller must mark exactly one
        // return parameter as MainValue, and that parameter must be Boolean. For example, two
        // Boolean returns with none or both marked give the second message.
        if (booleans == 0)
        {
            message = $"{propertyName} references a method without a Boolean return value.";
        }
        else if (booleans > 1)
        {
            List<ActionVariableMeta> selected = methodCaller.ReturnParameters.Where(parameter => parameter.MainValue).ToList();
            if (selected.Count != 1 || !IsBoolean(selected[0].Type))
            {
                message = $"{propertyName} must select exactly one Boolean return value.";
            }
        }

        if (message != null)
        {
            // Only failures touch the result, and the error carries the method caller's ActionId.
            result.Result = SilverActionResult.SilverActionsResults.Error;
            result.Errors.Add(new Error(message, methodCaller.ActionId));
        }
    }

    // The entity the action runs on, as the "businessEntity" source.
    internal static ActionVariableMeta BusinessEntityVariable(BaseAction action, string controller)
    {
        // Shared by UserAction and EventAction, so both expose the entity under the same names and
        // type, tied to the controller they target.
        ActionVariableMeta variable = action.Local("LocalBusinessEntity", "BusinessEntityVariable", ActionVariableTypes.BusinessEntity, "BusinessEntity");
        variable.BusinessEntityName = controller;
        return variable;
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        if (string.IsNullOrWhiteSpace(TargetController))
        {
            errors.Add(Problem("a target controller is required."));
        }

        if (Published && Action == null)
        {
            errors.Add(Problem("a published user action requires an executable child action."));
        }

        // A method is checked only when it is set and active. An inactive or missing method needs
        // no id.
        foreach ((string field, MethodCallerAction method) in new[] { ("VisibilityMethod", VisibilityMethod), ("EnableMethod", EnableMethod) })
        {
            if (method is { IsActive: true } && string.IsNullOrWhiteSpace(method.MethodId))
            {
                errors.Add(Problem($"{field} requires a method id."));
            }
        }

        return errors;
    }
}

// Runs when an event of the target controller fires.
public class EventAction : BaseAction, IStartingAction
{
    public string AiSummary { get; set; }

    public bool Published { get; set; }

    public string GroupName { get; set; }

    public string TargetController { get; set; }

    public string EventType { get; set; }

    public List<ConstraintsEditModel> OrConstraint { get; set; } = new();

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(UserAction.BusinessEntityVariable(this, TargetController));
        return variables;
    }
}

// A reusable flow with inputs and return values, called by method caller actions.
public class MethodAction : BaseAction, IStartingAction
{
    /// <summary>
    /// Captures the name inside a $$...$$ token, skipping an optional word-and-colon prefix and
    /// stopping at '.', ':' or '$'. "$$Customer.Name$$" gives "Customer", and "$$in:Count$$" gives
    /// "Count".
    /// </summary>
    private static readonly Regex Token = new(@"\$\$(?:\w+:)?([^$.:]+)[^$]*\$\$", RegexOptions.Compiled);

    public string AiSummary { get; set; }

    public bool Published { get; set; }

    public string GroupName { get; set; }

    public bool IsUserInteractive { get; set; }

    // Stepped into from a method caller: the debugger stops before it starts.
    public bool RunAsSubAction { get; set; }

    public bool EnableCache { get; set; }

    public CachingType CachingType { get; set; }

    public TimeSpan CacheTime { get; set; }

    public List<ActionVariableMeta> RequiredIncomingVariablesMeta { get; set; } = new();

    public List<ActionVariableMeta> ReturnVariablesMeta { get; set; } = new();

    // The inputs are the variables the method body can use.
    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // Each declared input becomes a local of the method body through LocalCopy, after the base
        // variables.
        variables.AddRange(RequiredIncomingVariablesMeta.Select(LocalCopy));
        return variables;
    }

    // True when the input's default value refers to a method input (defaults are resolved before any input exists).
    public bool TryGetDefaultReferencedInput(ActionVariableMeta input, out string referencedInput)
    {
        referencedInput = null;
        SilverParameter defaultValue = input?.DefaultValue;
        // No input, no default, or a blank default value means nothing is referenced.
        if (string.IsNullOrWhiteSpace(defaultValue?.Value))
        {
            return false;
        }

        HashSet<string> names = Token.Matches(defaultValue.Value).Select(match => match.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
        // An input counts when its name appears in a token. For a Variable-type default, it also
        // counts when its ID equals the whole value. The first match in declaration order is
        // reported.
        ActionVariableMeta referenced = RequiredIncomingVariablesMeta.FirstOrDefault(candidate =>
            names.Contains(candidate.Name)
            || defaultValue.ParameterType == SilverParameterType.Variable && candidate.ID == defaultValue.Value);
        referencedInput = referenced?.Name;
        return referenced != null;
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        // Both checks run for every input with a default, so one input can add two errors. Inputs
        // without a default are never checked.
        foreach (ActionVariableMeta input in RequiredIncomingVariablesMeta.Where(input => input.DefaultValue != null))
        {
            if (!ActionVariableMeta.SupportsMethodInputDefault(input.Type))
            {
                errors.Add(Problem($"input '{input.Name}' of type '{input.Type}' does not support a default value."));
            }

            if (TryGetDefaultReferencedInput(input, out string referencedInput))
            {
                errors.Add(Problem($"the default value of input '{input.Name}' cannot reference method input '{referencedInput}'."));
            }
        }

        return errors;
    }
}

// Runs on a schedule or in a worker queue.
public class BackgroundAction : BaseAction, IStartingAction
{
    public string AiSummary { get; set; }

    public bool Published { get; set; }

    public string GroupName { get; set; }

    public string UserId { get; set; }

    public string WorkerType { get; set; }

    public string RecurrentType { get; set; }

    public int RecurrentValue { get; set; }

    public DateTime? StartAt { get; set; }

    public DateTime? EndAt { get; set; }

    public int NumberOfTries { get; set; }
}
