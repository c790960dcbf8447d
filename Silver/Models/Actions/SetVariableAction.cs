/*
 * Describes a set-variable step and the item types it holds. GetLocalVariables first links every
 * item to variable metadata, then declares a local variable for each item that creates a variable,
 * while update items are reported as references to the variable they change. Validate checks that
 * each item has what its mode needs, and the item's concrete class picks the declared type.
 * TargetVariableMetaId is filled as a side effect of GetLocalVariables and is not serialized, so
 * it only holds a value after that call.
 */
using Silver.Core;
using Silver.Models.SilverModels;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Silver.Models.EditModel.CopyAction;

namespace Silver.Models.Actions;

// Creates variables (one per item) or overwrites existing ones (update items).
public class SetVariableAction : ResultAction
{
    public List<ISetVariableItem> Items { get; set; } = new();

    // Each new item is a variable named after its input; update items change an existing variable instead.
    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        List<ActionVariableMeta> outputs = OutgoingVariablesMeta.Concat(OutgoingCascadedVariablesMeta).ToList();
        foreach (ISetVariableItem item in Items)
        {
            // Update items point at the variable they change. A new item is matched to the
            // outgoing or cascaded metadata whose Source equals its SetVariableID, which is the
            // Source the second loop gives its local. It stays null when no such output exists.
            item.TargetVariableMetaId = item.IsUpdate
                ? item.TargetVariable
                : outputs.FirstOrDefault(output => output.Source == item.SetVariableID)?.ID;
        }

        foreach (ISetVariableItem item in Items.Where(item => !item.IsUpdate))
        {
            ActionVariableMeta variable = Local(item.Input?.Name, item.Input?.Name, GetVariableType(item));
            // The ID joins action and item: ActionId "a1" and SetVariableID "v7" give "a1:v7". Two
            // items of one action therefore stay distinct only if their SetVariableIDs differ.
            variable.ID = ActionId + ":" + item.SetVariableID;
            variable.Source = item.SetVariableID;
            variables.Add(variable);
        }

        return variables;
    }

    /// <summary>
    /// Only update items name an existing variable. Each is reported by its TargetVariable, under a
    /// label such as "item total" for an input named total.
    /// </summary>
    protected override IEnumerable<(string Field, string VariableId)> GetVariableReferences() => Items
        .Where(item => item.IsUpdate)
        .Select(item => ("item " + item.Input?.Name, item.TargetVariable));

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        foreach (ISetVariableItem item in Items)
        {
            // The else keeps each item to one error at most. Update items need no name, and new
            // items need no target.
            if (item.IsUpdate && string.IsNullOrWhiteSpace(item.TargetVariable))
            {
                errors.Add(Problem($"update item '{item.Input?.Name}' requires the variable to update."));
            }
            else if (!item.IsUpdate && string.IsNullOrWhiteSpace(item.Input?.Name))
            {
                errors.Add(Problem("every new variable needs a name."));
            }
        }

        return errors;
    }

    /// <summary>
    /// SetTextVariableItem and any other item type fall to String.
    /// </summary>
    private static ActionVariableTypes GetVariableType(ISetVariableItem item) => item switch
    {
        SetNumberVaribaleItem => ActionVariableTypes.Number,
        SetDateTimeVariableItem => ActionVariableTypes.DateTime,
        SetBooleanVariableItem => ActionVariableTypes.Boolean,
        _ => ActionVariableTypes.String
    };
}

public abstract class BaseSetVariable : ISetVariableItem
{
    public string SetVariableID { get; set; }

    /// <summary>
    /// Recomputed by SetVariableAction.GetLocalVariables on each call, so it is left out of JSON
    /// and XML.
    /// </summary>
    [JsonIgnore, XmlIgnore]
    public string TargetVariableMetaId { get; set; }

    public string TargetVariable { get; set; }

    public SilverParameter Input { get; set; }

    public bool IsUpdate { get; set; }
}

public class SetTextVariableItem : BaseSetVariable
{
    public List<SetTextVariableOperator> Operators { get; set; } = new();
}

public class SetNumberVaribaleItem : BaseSetVariable
{
    public List<SetNumberVariableOperator> Operators { get; set; } = new();
}

public class SetDateTimeVariableItem : BaseSetVariable
{
    public SetDateTimeInputType InputType { get; set; }

    public List<SetDateTimeVariableOperator> Operators { get; set; } = new();
}

public class SetBooleanVariableItem : BaseSetVariable
{
    public BooleanInputType InputType { get; set; }

    public bool ConstValue { get; set; }

    // With InputType Or: true when any AND group holds.
    public List<ConstraintsEditModel> OrConstraint { get; set; } = new();
}

public class SetTextVariableOperator
{
    public SetTextVariableOperationsTypes OperatorType { get; set; }

    public List<SilverParameter> AdditionalInputs { get; set; } = new();
}

public class SetNumberVariableOperator
{
    public SetNumberVariableOperationsTypes OperatorType { get; set; }

    public List<SilverParameter> AdditionalInputs { get; set; } = new();
}

public class SetDateTimeVariableOperator
{
    public SetDateTimeVariableOperationType OperatorType { get; set; }

    public List<SilverParameter> AdditionalInputs { get; set; } = new();
}
