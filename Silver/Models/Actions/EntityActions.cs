/*
 * Holds the configuration models for actions that read, create, update and delete the business
 * entities of a controller named by TargetName, and for form actions that edit one entity. Each
 * action declares its outputs by overriding GetLocalVariables: it starts from the base list and
 * appends entries built with Local. Entity outputs also carry TargetName, so they record which
 * controller's entities they hold. Validate extends the base errors with a required-target check,
 * and UpdateEntityAction also requires an identifier. Properties marked JsonIgnore and XmlIgnore,
 * such as ResultFoundStatus, hold run-time state and are left out when an action is serialized.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Silver.Core;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Models.Actions;

// An action on the business entities of the controller TargetName.
public abstract class EntityAction : ResultAction, IEntityAction
{
    /// <summary>
    /// Validate rejects null, empty or whitespace values, and EntityVariable copies the value onto
    /// entity outputs.
    /// </summary>
    public string TargetName { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    /// <summary>
    /// Builds an output whose local name and variable name are the same and tags it with
    /// TargetName. TargetName is read when this is called, so it should be set before
    /// GetLocalVariables runs.
    /// </summary>
    protected ActionVariableMeta EntityVariable(string localName, ActionVariableTypes type)
    {
        ActionVariableMeta variable = Local(localName, localName, type);
        variable.BusinessEntityName = TargetName;
        return variable;
    }

    protected override Errors Validate()
    {
        // The base errors are kept and the target check is appended to them, so one call reports
        // every problem at once.
        Errors errors = base.Validate();
        // A whitespace-only name such as "  " counts as missing.
        if (string.IsNullOrWhiteSpace(TargetName))
        {
            errors.Add(Problem("a target is required."));
        }

        return errors;
    }
}

public class GetEntityAction : EntityAction, IActionResultFound, ISetupDepandantAction
{
    /// <summary>
    /// Each constant equals its own name, for example "LocalBusinessEntity", and serves as both the
    /// local name and the variable name of an output.
    /// </summary>
    public const string LocalBusinessEntity = nameof(LocalBusinessEntity);
    public const string ResultFound = nameof(ResultFound);
    public const string FailedMessage = nameof(FailedMessage);

    public string EntityType { get; set; }

    public TargetType TargetType { get; set; }

    public SilverParameter TargetIdentifier { get; set; }

    public ConstraintsEditModel WhereConstraints { get; set; } = new();

    // Sub-controllers fetched with the entity; each becomes a list variable.
    public Dictionary<string, string> IncludedSubControllers { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public bool ResultFoundStatus { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // The entity output goes through EntityVariable so it carries TargetName, while the
        // message output is plain.
        variables.Add(EntityVariable(LocalBusinessEntity, ActionVariableTypes.BusinessEntity));
        variables.Add(Local(FailedMessage, FailedMessage, ActionVariableTypes.String));
        // Adds one BusinessEntityList output per key. Key "Lines" gives the local name
        // "SubController:Lines" and the variable name "Lines". The dictionary values are not read
        // here.
        foreach (string subController in IncludedSubControllers.Keys)
        {
            variables.Add(Local("SubController:" + subController, subController, ActionVariableTypes.BusinessEntityList, subController));
        }

        return variables;
    }
}

public class GetEntityListAction : EntityAction, IActionResultFound, ISetupDepandantAction
{
    public const string LocalBusinessEntityList = nameof(LocalBusinessEntityList);
    public const string ResultCount = nameof(ResultCount);
    public const string ResultFound = nameof(ResultFound);
    public const string FailedMessage = nameof(FailedMessage);

    public string EntityType { get; set; }

    public int Skip { get; set; }

    public int Take { get; set; }

    public SilverParameter SkipParameter { get; set; }

    public SilverParameter TakeParameter { get; set; }

    public ConstraintsEditModel WhereConstraints { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public bool ResultFoundStatus { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // The list output is tagged with the controller and is followed by a numeric count and a
        // failure message.
        variables.Add(EntityVariable(LocalBusinessEntityList, ActionVariableTypes.BusinessEntityList));
        variables.Add(Local(ResultCount, ResultCount, ActionVariableTypes.Number));
        variables.Add(Local(FailedMessage, FailedMessage, ActionVariableTypes.String));
        return variables;
    }
}

/// <summary>
/// Reads a lookup named by TargetName rather than entities, so none of its outputs goes through
/// EntityVariable.
/// </summary>
public class GetLookupAction : EntityAction, IActionResultFound, ISetupDepandantAction
{
    // Filters on the lookup columns.
    public ConstraintsEditModel Constraints { get; set; } = new();

    public int Skip { get; set; }

    public int Take { get; set; }

    public SilverParameter SkipParameter { get; set; }

    public SilverParameter TakeParameter { get; set; }

    [JsonIgnore, XmlIgnore]
    public bool ResultFoundStatus { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(Local("LookupName", "LookupName", ActionVariableTypes.String));
        variables.Add(Local("ResultCount", "ResultCount", ActionVariableTypes.Number));
        variables.Add(Local("FailedMessage", "FailedMessage", ActionVariableTypes.String));
        // The table output is tied to the lookup through LookupName rather than
        // BusinessEntityName. For example, TargetName "Countries" sets LookupName to "Countries".
        ActionVariableMeta table = Local("LocalDataTable", "LocalDataTable", ActionVariableTypes.DataTable);
        table.LookupName = TargetName;
        variables.Add(table);
        return variables;
    }
}

public class CreateEntityAction : EntityAction, ISetupDepandantAction
{
    public const string LocalBusinessEntity = nameof(LocalBusinessEntity);

    public SilverParameters CreateParameters { get; set; } = new();

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // Also exposes the controller name itself as a String output called "TargetName".
        variables.Add(Local(nameof(TargetName), nameof(TargetName), ActionVariableTypes.String));
        variables.Add(EntityVariable(LocalBusinessEntity, ActionVariableTypes.BusinessEntity));
        return variables;
    }
}

public class UpdateEntityAction : EntityAction, ISetupDepandantAction
{
    /// <summary>
    /// Required: Validate adds an error when this is null.
    /// </summary>
    public SilverParameter TargetIdentifier { get; set; }

    // The id of the action whose entity variable is updated (set when the entity is fetched).
    [JsonIgnore, XmlIgnore]
    public string TargetId { get; set; }

    public SilverParameters UpdateParameters { get; set; } = new();

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(EntityVariable("LocalBusinessEntity", ActionVariableTypes.BusinessEntity));
        return variables;
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        // Only null is rejected; an identifier object with empty content passes this check.
        if (TargetIdentifier == null)
        {
            errors.Add(Problem("an identifier is required."));
        }

        return errors;
    }
}

public class UpdateEntityListAction : EntityAction, ISetupDepandantAction
{
    public const string LocalBusinessEntityList = nameof(LocalBusinessEntityList);

    // Id of the entity list variable to update; without it the list is fetched with WhereConstraints.
    public string TargetID { get; set; }

    public ConstraintsEditModel WhereConstraints { get; set; } = new();

    public SilverParameters UpdateParameters { get; set; } = new();

    public int Skip { get; set; }

    public int Take { get; set; }

    public SilverParameter SkipParameter { get; set; }

    public SilverParameter TakeParameter { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(EntityVariable(LocalBusinessEntityList, ActionVariableTypes.BusinessEntityList));
        return variables;
    }

    protected override IEnumerable<(string Field, string VariableId)> GetVariableReferences()
    {
        // TargetID is reported as the only variable reference, under the field name "TargetID",
        // and it is yielded even when it is null or empty.
        yield return (nameof(TargetID), TargetID);
    }
}

public class DeleteEntityAction : EntityAction
{
    /// <summary>
    /// Inside this class the name Errors refers to this constant rather than the Errors type. The
    /// output it names is a String called "Errors".
    /// </summary>
    public const string Errors = nameof(Errors);

    public SilverParameter TargetIdentifier { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(Local(Errors, Errors, ActionVariableTypes.String));
        return variables;
    }
}

public class DeleteEntityListAction : EntityAction
{
    public const string SbeDeleteCount = nameof(SbeDeleteCount);
    public const string LocalBusinessEntityList = nameof(LocalBusinessEntityList);

    public ConstraintsEditModel WhereConstraints { get; set; } = new();

    public int Skip { get; set; }

    public int Take { get; set; }

    public SilverParameter SkipParameter { get; set; }

    public SilverParameter TakeParameter { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // The numeric count output comes before the list output that is tagged with the
        // controller.
        variables.Add(Local(SbeDeleteCount, SbeDeleteCount, ActionVariableTypes.Number));
        variables.Add(EntityVariable(LocalBusinessEntityList, ActionVariableTypes.BusinessEntityList));
        return variables;
    }
}

// An entity form: the user edits the values and submits (Action) or cancels (SecondAction).
public abstract class EntityFormAction : FormAction, IEntityAction
{
    public const string LocalBusinessEntity = nameof(LocalBusinessEntity);

    public string TargetName { get; set; }

    public bool UpsertOnConfirm { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // EntityVariable belongs to EntityAction, so the entity output is built here directly and
        // tagged with TargetName in the same way.
        ActionVariableMeta entity = Local(LocalBusinessEntity, LocalBusinessEntity, ActionVariableTypes.BusinessEntity);
        entity.BusinessEntityName = TargetName;
        variables.Add(entity);
        return variables;
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        // The same target rule as EntityAction applies: a null, empty or whitespace name adds one
        // error on top of the base errors.
        if (string.IsNullOrWhiteSpace(TargetName))
        {
            errors.Add(Problem("a target is required."));
        }

        return errors;
    }
}

public class CreateEntityFormAction : EntityFormAction
{
    public SilverParameters CreateParameters { get; set; } = new();
}

public class UpdateEntityFormAction : EntityFormAction
{
    public SilverParameter TargetIdentifier { get; set; }

    public SilverParameters UpdateParameters { get; set; } = new();
}
