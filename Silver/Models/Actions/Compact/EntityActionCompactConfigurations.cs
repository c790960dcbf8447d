/*
 * Configurations for entity data nodes: get, get-list, lookup, create, update, update-list,
 * update-form, create-form, delete and delete-list. Every one has a Target and
 * suppress-notification, suppress-error and cancel-on-error flags. The get, update, update-form
 * and delete kinds locate a record through an Identifier parameter. The list kinds filter with
 * Where and page with Skip and Take, and the create and update kinds carry field values in
 * Parameters.
 */
namespace Silver.Models.Actions.Compact;

public class GetEntityActionCompactConfiguration
{
    public string EntityType { get; set; }

    public string Target { get; set; }

    /// <summary>
    /// Only the single-entity get has a TargetType beside its Target.
    /// </summary>
    public TargetType TargetType { get; set; }

    public ActionCompactParameterSpecification Identifier { get; set; }

    /// <summary>
    /// A flat list of single conditions, unlike the Any lists of condition groups used by control
    /// and event nodes.
    /// </summary>
    public List<ActionCompactConditionSpecification> Where { get; set; } = new();

    /// <summary>
    /// Sorted with ordinal comparison, so keys are distinct by exact case and enumerate in a fixed
    /// order.
    /// </summary>
    public SortedDictionary<string, string> IncludedSubControllers { get; set; } = new(StringComparer.Ordinal);

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class GetEntityListActionCompactConfiguration
{
    public string EntityType { get; set; }

    public string Target { get; set; }

    public List<ActionCompactConditionSpecification> Where { get; set; } = new();

    /// <summary>
    /// Paging is given twice, as a plain int and as a parameter; both default to empty (0 and
    /// null), and this class does not decide which one is used.
    /// </summary>
    public int Skip { get; set; }

    public ActionCompactParameterSpecification SkipParameter { get; set; }

    public int Take { get; set; }

    public ActionCompactParameterSpecification TakeParameter { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class GetLookupActionCompactConfiguration
{
    /// <summary>
    /// Lookup has paging but no Where list, unlike the other list kinds.
    /// </summary>
    public string Target { get; set; }

    public int Skip { get; set; }

    public ActionCompactParameterSpecification SkipParameter { get; set; }

    public int Take { get; set; }

    public ActionCompactParameterSpecification TakeParameter { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class CreateEntityActionCompactConfiguration
{
    public string Target { get; set; }

    public List<ActionCompactParameterSpecification> Parameters { get; set; } = new();

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool CancelOnError { get; set; }
}

public class UpdateEntityActionCompactConfiguration
{
    public string Target { get; set; }

    public ActionCompactParameterSpecification Identifier { get; set; }

    public List<ActionCompactParameterSpecification> Parameters { get; set; } = new();

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class UpdateEntityListActionCompactConfiguration
{
    public string Target { get; set; }

    /// <summary>
    /// Update-list holds a TargetAlias as well as a Target.
    /// </summary>
    public string TargetAlias { get; set; }

    public List<ActionCompactConditionSpecification> Where { get; set; } = new();

    public int Skip { get; set; }

    public ActionCompactParameterSpecification SkipParameter { get; set; }

    public int Take { get; set; }

    public ActionCompactParameterSpecification TakeParameter { get; set; }

    public List<ActionCompactParameterSpecification> Parameters { get; set; } = new();

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class UpdateEntityFormActionCompactConfiguration
{
    public string Target { get; set; }

    public ActionCompactParameterSpecification Identifier { get; set; }

    public List<ActionCompactParameterSpecification> Parameters { get; set; } = new();

    /// <summary>
    /// The two form kinds share this flag and the submit and cancel labels; they differ only in
    /// that the update form also has an Identifier.
    /// </summary>
    public bool UpsertOnConfirm { get; set; }

    public string SubmitLabel { get; set; }

    public string CancelLabel { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool CancelOnError { get; set; }
}

public class CreateEntityFormActionCompactConfiguration
{
    public string Target { get; set; }

    public List<ActionCompactParameterSpecification> Parameters { get; set; } = new();

    public bool UpsertOnConfirm { get; set; }

    public string SubmitLabel { get; set; }

    public string CancelLabel { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool CancelOnError { get; set; }
}

public class DeleteEntityActionCompactConfiguration
{
    public string Target { get; set; }

    public ActionCompactParameterSpecification Identifier { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool CancelOnError { get; set; }
}

public class DeleteEntityListActionCompactConfiguration
{
    public string Target { get; set; }

    public List<ActionCompactConditionSpecification> Where { get; set; } = new();

    public int Skip { get; set; }

    public ActionCompactParameterSpecification SkipParameter { get; set; }

    public int Take { get; set; }

    public ActionCompactParameterSpecification TakeParameter { get; set; }

    public bool SuppressNotification { get; set; }

    public bool SuppressError { get; set; }

    public bool CancelOnError { get; set; }
}
