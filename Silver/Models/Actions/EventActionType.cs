namespace Silver.Models.Actions;

// The entity event an event action runs on (e.g. "afterUpdate"), as stored in EventAction.EventType.
public readonly record struct EventActionType(string Name)
{
    public static implicit operator string(EventActionType type) => type.Name;

    public static implicit operator EventActionType(string name) => new(name);

    public override string ToString() => Name;
}
