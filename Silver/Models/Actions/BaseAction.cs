/*
 * Holds the state and operations that every action in a flow shares, where a flow is a graph in
 * which each action points to the actions that follow it. GetFollowingActions is the one hook
 * subclasses override to expose branches; traversal, variable propagation, layout, Parent linking
 * and validation all walk the graph through it. The variable declarations (the Meta lists) are
 * serialized, while the runtime value lists and Parent are excluded and rebuilt. PassOnVariables
 * fills the incoming declarations from the root downward, and Validate checks each action's
 * references against them.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Silver.Core;
using Silver.Models.Actions.Graph;
using Silver.Models.EditModel;
using Silver.Models.SilverModels;

namespace Silver.Models.Actions;

// The members every action shares: identity, the next action, the variable lists, traversal, validation and layout.
// Not abstract: the value evaluator uses a bare action to hold the variables of a template.
public class BaseAction : BaseEditModel, IAction, INodeGraph
{
    /// <summary>
    /// SetChildPosition places each child one RowHeight below its parent and shifts it one
    /// ColumnWidth to the right for each exit index.
    /// </summary>
    private const int ColumnWidth = 300;
    private const int RowHeight = 150;

    /// <summary>
    /// Matches tokens such as "$$Cascaded:Customer" inside ActionParameter values: group 1 is the
    /// scope and group 2 is the name, which stops at the first '$', '.' or '['. For example,
    /// "$$Parameter:Order.Total$$" yields scope Parameter and name Order. Local tokens are not
    /// matched, so they are never checked.
    /// </summary>
    private static readonly Regex VariableToken = new(@"\$\$(Parameter|Cascaded|Index):([^$.\[]+)", RegexOptions.Compiled);

    public string ActionId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    [JsonIgnore, XmlIgnore]
    public virtual string DisplayName => GetType().Name;

    // Not in XML: XmlSerializer cannot read an interface, and a method caller kept in an XML model has no next action.
    [XmlIgnore]
    public IAction Action { get; set; }

    public bool PreSetupBreakpoint { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool PreActionBreakpoint { get; set; }

    public bool PostActionBreakpoint { get; set; }

    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> LocalVariables { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> IncomingVariable { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> IncomingCascadedVariables { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> IncomingIndexVariables { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> OutgoingCascadedVariables { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public BreakpointPosition? BreakpointPosition { get; set; }

    /// <summary>
    /// Not persisted. It is reassigned to the preceding action whenever PassOnVariables,
    /// ValidateAll, SetChildPosition or deserialization walks the flow; an action reached from two
    /// actions keeps whichever one set it last.
    /// </summary>
    [JsonIgnore, XmlIgnore]
    public object Parent { get; set; }

    public int PositionX { get; set; }

    public int PositionY { get; set; }

    /// <summary>
    /// PassOnVariables overwrites the three incoming lists, while the outgoing lists hold what this
    /// action offers to the actions after it.
    /// </summary>
    public List<ActionVariableMeta> IncomingVariableMeta { get; set; } = new();

    public List<ActionVariableMeta> IncomingCascadedVariablesMeta { get; set; } = new();

    public List<ActionVariableMeta> IncomingIndexVariablesMeta { get; set; } = new();

    public List<ActionVariableMeta> OutgoingVariablesMeta { get; set; } = new();

    public List<ActionVariableMeta> OutgoingCascadedVariablesMeta { get; set; } = new();

    public List<ActionVariableMeta> OutgoingIndexVariablesMeta { get; set; } = new();

    // The variables this action produces; its outputs are chosen among them.
    public virtual List<ActionVariableMeta> GetLocalVariables()
    {
        // Ids take the form "<ActionId>:<localName>" through Local, so they stay the same across
        // copies of the flow.
        List<ActionVariableMeta> variables =
        [
            Local("ActionName", "Name", ActionVariableTypes.String),
            Local("ActionDescription", "Description", ActionVariableTypes.String)
        ];
        // Type checks let a subclass gain the Success/Error and ResultFound variables without
        // overriding this method; every ResultAction implements ICancelOnErrorAction, so each one
        // gets Success and Error.
        if (this is ICancelOnErrorAction)
        {
            variables.Add(Local("Success", "Success", ActionVariableTypes.Boolean));
            variables.Add(Local("Error", "Error", ActionVariableTypes.String));
        }

        if (this is IActionResultFound)
        {
            variables.Add(Local("ResultFound", "ResultFound", ActionVariableTypes.Boolean));
        }

        return variables;
    }

    // Parameter outputs reach only the actions that directly follow; cascaded outputs reach every later action;
    // index variables reach the body of a loop and everything inside it.
    public virtual void PassOnVariables(
        List<ActionVariableMeta> incoming,
        List<ActionVariableMeta> incomingCascaded,
        List<ActionVariableMeta> incomingIndex)
    {
        // Null arguments become empty lists, so the later Concat calls and the Validate lookups
        // need no null checks.
        IncomingVariableMeta = incoming ?? new();
        IncomingCascadedVariablesMeta = incomingCascaded ?? new();
        IncomingIndexVariablesMeta = incomingIndex ?? new();

        // This action's own cascaded outputs come first, followed by the cascaded variables it
        // received.
        List<ActionVariableMeta> cascaded = OutgoingCascadedVariablesMeta.Concat(IncomingCascadedVariablesMeta).ToList();
        foreach (IAction child in GetFollowingActions().Where(child => child != null))
        {
            if (child is INodeGraph node)
            {
                node.Parent = this;
            }

            // Each child receives new lists, so a child replacing or reordering its lists cannot
            // affect this action or a sibling, although the meta objects inside are shared. The
            // parameter scope is only this action's outgoing list, which is why parameter
            // variables reach just the next step.
            child.PassOnVariables(OutgoingVariablesMeta.ToList(), cascaded.ToList(), GetIndexVariablesFor(child).ToList());
        }
    }

    public List<SilverActionResult> ValidateAll()
    {
        List<SilverActionResult> results = new();
        // The actions are collected once, so both passes see the same set. The first pass links
        // Parent on every node before any Validate runs, because a check may read Parent.
        List<BaseAction> actions = GetAllChildActions().OfType<BaseAction>().ToList();
        foreach (BaseAction action in actions)
        {
            // Loop controls look up their loop through Parent, which is not persisted.
            foreach (INodeGraph child in action.GetFollowingActions().OfType<INodeGraph>())
            {
                child.Parent = action;
            }
        }

        foreach (BaseAction action in actions)
        {
            Errors errors = action.Validate();
            if (errors.Count == 0)
            {
                continue;
            }

            // An entry is marked Error if any of its errors is not a Warning, and warnings alone
            // still produce an entry marked Success. Actions without errors add nothing, so an
            // empty result means no problems were found.
            SilverActionResult.SilverActionsResults result = errors.Any(error => error.ErrorType != ErrorType.Warning)
                ? SilverActionResult.SilverActionsResults.Error
                : SilverActionResult.SilverActionsResults.Success;
            results.Add(new SilverActionResult(result, errors, action.DisplayName + ":" + action.Name));
        }

        return results;
    }

    // This action and every action that follows it, on every branch.
    public List<IAction> GetAllChildActions()
    {
        List<IAction> actions = new();
        // Reference equality keeps cycles and shared branches from being visited twice, even if an
        // action type overrides Equals.
        HashSet<IAction> visited = new(ReferenceEqualityComparer.Instance);
        Stack<IAction> pending = new();
        pending.Push(this);
        while (pending.Count > 0)
        {
            IAction action = pending.Pop();
            if (action == null || !visited.Add(action))
            {
                continue;
            }

            actions.Add(action);
            // Actions that are not a BaseAction expose only their Action.
            IEnumerable<IAction> following = action is BaseAction known ? known.GetFollowingActions() : [action.Action];
            // Pushing in reverse makes the pops follow the exit order, giving a depth-first,
            // pre-order list: for exits [A, B], A and everything reachable only through A come
            // before B.
            foreach (IAction child in following.Reverse())
            {
                pending.Push(child);
            }
        }

        return actions;
    }

    public IEnumerable<T> GetChildrenOfType<T>() => GetAllChildActions().OfType<T>();

    public IAction GetActionById(string actionId) =>
        GetAllChildActions().FirstOrDefault(action => action.ActionId == actionId);

    /// <summary>
    /// The order is parameter variables, then cascaded, then index; a null list counts as empty.
    /// </summary>
    public List<ActionVariable> GetIncomingVariables() =>
        (IncomingVariable ?? new()).Concat(IncomingCascadedVariables ?? new()).Concat(IncomingIndexVariables ?? new()).ToList();

    public List<ActionVariable> GetAllVariables() => (LocalVariables ?? new()).Concat(GetIncomingVariables()).ToList();

    // The copies of a variable share its id, so the new value reaches every action that already holds it.
    public void UpdateVariable(string variableId, object value)
    {
        // Covers this action and every action after it, but not the actions before it. A null
        // variableId matches the copies whose ID is null.
        foreach (BaseAction action in GetAllChildActions().OfType<BaseAction>())
        {
            foreach (ActionVariable variable in action.GetAllVariables().Concat(action.OutgoingCascadedVariables ?? new())
                         .Where(variable => variable.ID == variableId))
            {
                variable.Variable = value;
            }
        }
    }

    public void CleanLocalVariables()
    {
        // Resets only the runtime local and outgoing cascaded values; the incoming lists and every
        // declaration stay as they are.
        foreach (IAction action in GetAllChildActions())
        {
            action.LocalVariables = new();
            action.OutgoingCascadedVariables = new();
        }
    }

    public void PassOnIndexVariables(List<ActionVariable> indexVariables)
    {
        foreach (IAction action in GetAllChildActions())
        {
            // Each action gets its own list, but the ActionVariable objects are shared, so
            // changing a value on one is seen by all of them.
            action.IncomingIndexVariables = (indexVariables ?? new()).ToList();
        }
    }

    /// <summary>
    /// Makes a deep copy through a JSON round trip. The following actions are serialized through
    /// Action, so the whole downstream flow is copied. JsonIgnore members such as the runtime lists
    /// and Parent start fresh, and the OnDeserialized hook links Parent again.
    /// </summary>
    public IAction Clone(JsonSerializerSettings settings) =>
        (IAction)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(this, settings), GetType(), settings);

    /// <summary>
    /// The k-th exit goes k columns to the right of x, and null exits still take up a column. For
    /// example, from (0,0) with exits [A, null, C], A lands at (0,150) and C at (600,150). Each
    /// subtree is laid out from its own parent.
    /// </summary>
    public void SetChildPosition(int x, int y)
    {
        PositionX = x;
        PositionY = y;
        int column = 0;
        foreach (IAction child in GetFollowingActions())
        {
            if (child is INodeGraph node)
            {
                node.Parent = this;
                node.SetChildPosition(x + column * ColumnWidth, y + RowHeight);
            }

            column++;
        }
    }

    // Parent is not persisted: a flow read from JSON links its nodes again.
    [OnDeserialized]
    internal void LinkFollowingActions(StreamingContext context)
    {
        foreach (INodeGraph child in GetFollowingActions().OfType<INodeGraph>())
        {
            child.Parent = this;
        }
    }

    // The next action first, then the branches (second exit, third exit, loop body).
    protected internal virtual IEnumerable<IAction> GetFollowingActions()
    {
        // May yield null when there is no next action; callers skip nulls, while SetChildPosition
        // still counts them as columns.
        yield return Action;
    }

    /// <summary>
    /// By default every child receives this action's incoming index variables unchanged; an
    /// override can give one branch different ones.
    /// </summary>
    protected virtual IEnumerable<ActionVariableMeta> GetIndexVariablesFor(IAction child) => IncomingIndexVariablesMeta;

    // Fields that hold the id of a variable, with a label for messages.
    protected virtual IEnumerable<(string Field, string VariableId)> GetVariableReferences()
    {
        // With no references declared, the first check in Validate finds nothing unless a subclass
        // overrides this.
        yield break;
    }

    // Checks this action alone; ValidateAll runs it on every action of the flow.
    protected virtual Errors Validate()
    {
        Errors errors = new();
        // Covers every incoming variable plus this action's own outputs. Null ids are dropped, and
        // the lookup is ordinal, so case matters.
        HashSet<string> ids = GetAvailableVariables()
            .Select(variable => variable.ID)
            .Where(id => id != null)
            .ToHashSet(StringComparer.Ordinal);

        foreach ((string field, string variableId) in GetVariableReferences())
        {
            // A blank reference, meaning an unset field, is not reported.
            if (!string.IsNullOrWhiteSpace(variableId) && !ids.Contains(variableId))
            {
                errors.Add(Problem($"{field} refers to variable '{variableId}', which is not available here."));
            }
        }

        foreach (SilverParameter parameter in FindParameters())
        {
            string label = string.IsNullOrWhiteSpace(parameter.Name) ? "a parameter" : $"parameter '{parameter.Name}'";
            // Variable parameters hold a variable ID directly. ActionParameter values instead
            // embed tokens that are checked by name only against the matching incoming scope, and
            // a miss is only a warning.
            if (parameter.ParameterType == SilverParameterType.Variable)
            {
                if (!string.IsNullOrWhiteSpace(parameter.Value) && !ids.Contains(parameter.Value))
                {
                    errors.Add(Problem($"{label} refers to variable '{parameter.Value}', which is not available here."));
                }
            }
            else if (parameter.ParameterType == SilverParameterType.ActionParameter && parameter.Value != null)
            {
                foreach (Match token in VariableToken.Matches(parameter.Value))
                {
                    // Index tokens fall to the default arm, because the regex admits only the
                    // three scopes.
                    List<ActionVariableMeta> scope = token.Groups[1].Value switch
                    {
                        "Parameter" => IncomingVariableMeta,
                        "Cascaded" => IncomingCascadedVariablesMeta,
                        _ => IncomingIndexVariablesMeta
                    };
                    string name = token.Groups[2].Value;
                    // "$$Cascaded:Customer$$" passes only if IncomingCascadedVariablesMeta has an
                    // entry named exactly "Customer"; this action's own outputs are not searched.
                    if (!scope.Any(variable => variable.Name == name))
                    {
                        // token.Value does not include the closing "$$", so it is appended for the
                        // message.
                        errors.Add(Problem($"'{token.Value}$$' in {label} does not name an available variable.", ErrorType.Warning));
                    }
                }
            }
        }

        return errors;
    }

    protected Error Problem(string message, ErrorType type = ErrorType.Error) =>
        new($"{DisplayName} '{Name}': {message}", ActionId) { ErrorType = type };

    /// <summary>
    /// The name defaults to localName. For example, Local("Success", "Success", Boolean) on action
    /// "a1" gives ID "a1:Success".
    /// </summary>
    protected internal ActionVariableMeta Local(string localName, string variable, ActionVariableTypes type, string name = null) =>
        new(this, name ?? localName, localName, variable, type) { ID = ActionId + ":" + localName };

    // A copy of a declared variable (method input, method caller return) as a local variable of this action.
    protected ActionVariableMeta LocalCopy(ActionVariableMeta declared)
    {
        // MemberwiseClone is shallow, so DefaultValue and other reference members are shared with
        // the declaration, and the ID is kept.
        ActionVariableMeta variable = declared.Copy();
        variable.LocalName ??= variable.Name;
        variable.Variable ??= variable.Name;
        variable.SourceActionId = ActionId;
        variable.SourceAction = DisplayName + ":" + Name;
        variable.AccessType = ActionVariableAccessType.Local;
        return variable;
    }

    /// <summary>
    /// This action's outputs are included, so Validate accepts references to them.
    /// </summary>
    private IEnumerable<ActionVariableMeta> GetAvailableVariables() => IncomingVariableMeta
        .Concat(IncomingCascadedVariablesMeta)
        .Concat(IncomingIndexVariablesMeta)
        .Concat(OutgoingVariablesMeta)
        .Concat(OutgoingCascadedVariablesMeta)
        .Concat(OutgoingIndexVariablesMeta);

    // Every parameter in this action's configuration (conditions, settings, items, arguments), found by walking its
    // properties; following actions and variable declarations are left out.
    private List<SilverParameter> FindParameters()
    {
        List<SilverParameter> found = new();
        // Tracking objects by reference stops cycles and keeps a shared object from being counted
        // twice.
        HashSet<object> seen = new(ReferenceEqualityComparer.Instance);
        foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers and JsonIgnore properties are skipped, which leaves out the runtime lists,
            // Parent and DisplayName; Action is included but stops at the IAction check.
            if (property.GetIndexParameters().Length == 0 && !property.IsDefined(typeof(JsonIgnoreAttribute)))
            {
                CollectParameters(property.GetValue(this), found, seen);
            }
        }

        return found;
    }

    private static void CollectParameters(object value, List<SilverParameter> found, HashSet<object> seen)
    {
        // Stops at nulls, strings, value types, following actions, variable declarations,
        // dictionaries and anything already seen.
        if (value is null or string or IAction or List<ActionVariableMeta> or IDictionary
            || value.GetType().IsValueType || !seen.Add(value))
        {
            return;
        }

        // A parameter is recorded and still descended into, so any parameters nested inside it are
        // found too.
        if (value is SilverParameter parameter)
        {
            found.Add(parameter);
        }

        // A collection is walked item by item, but its own properties are not read.
        if (value is IEnumerable items)
        {
            foreach (object item in items)
            {
                CollectParameters(item, found, seen);
            }

            return;
        }

        // Only types from Silver namespaces are descended into, so the reflection does not walk
        // framework objects.
        if (value.GetType().Namespace?.StartsWith("Silver.", StringComparison.Ordinal) != true)
        {
            return;
        }

        foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length == 0 && !property.IsDefined(typeof(JsonIgnoreAttribute)))
            {
                CollectParameters(property.GetValue(value), found, seen);
            }
        }
    }
}

// An action with a second exit, e.g. a cancel button.
public abstract class DoubleExitAction : BaseAction, IDoubleExitAction
{
    public string FirstActionLabel { get; set; }

    public string SecondActionLabel { get; set; }

    public IAction SecondAction { get; set; }

    /// <summary>
    /// SecondAction takes layout column 1 and receives the same variables as Action.
    /// </summary>
    protected internal override IEnumerable<IAction> GetFollowingActions() => [Action, SecondAction];
}

// An action that reports success or failure; with CancelOnError a failure stops the flow.
public abstract class ResultAction : BaseAction, ICancelOnErrorAction, IActionExecutionResult
{
    /// <summary>
    /// Persisted; SuccessStatus and ErrorMessage below are runtime-only.
    /// </summary>
    public bool CancelOnError { get; set; }

    [JsonIgnore, XmlIgnore]
    public bool SuccessStatus { get; set; }

    [JsonIgnore, XmlIgnore]
    public string ErrorMessage { get; set; }
}

// A form (input, entity form): Action runs on submit, SecondAction on cancel.
public abstract class FormAction : ResultAction, IDoubleExitAction
{
    /// <summary>
    /// FormAction derives from ResultAction, so it declares its own exit members instead of
    /// inheriting them from DoubleExitAction.
    /// </summary>
    public string FirstActionLabel { get; set; }

    public string SecondActionLabel { get; set; }

    public IAction SecondAction { get; set; }

    protected internal override IEnumerable<IAction> GetFollowingActions() => [Action, SecondAction];
}
