/*
 * Configuration of a set-variable node: a list of items. Each item gives a variable name and type,
 * an Update flag with a target alias, an input parameter, a date-time input mode, an optional
 * boolean value and a chain of named operations with arguments.
 */
namespace Silver.Models.Actions.Compact;

public class SetVariableActionCompactConfiguration
{
    public List<SetVariableItemCompactSpecification> Items { get; set; } = new();

    public bool CancelOnError { get; set; }
}

public class SetVariableItemCompactSpecification
{
    public string Name { get; set; }

    public ActionCompactSetVariableType Type { get; set; }

    public bool Update { get; set; }

    public string TargetAlias { get; set; }

    public ActionCompactParameterSpecification Input { get; set; }

    public SetDateTimeInputType DateTimeInputType { get; set; }

    public bool? BooleanValue { get; set; }

    public List<SetVariableOperationCompactSpecification> Operations { get; set; } = new();
}

// Operation is the name of a member of the item type's operation enum.
public class SetVariableOperationCompactSpecification
{
    public string Operation { get; set; }

    public List<ActionCompactParameterSpecification> Arguments { get; set; } = new();
}
