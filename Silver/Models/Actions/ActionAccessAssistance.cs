namespace Silver.Models.Actions;

// The names of the local variables every action has.
public static class ActionAccessAssistance
{
    public const string ActionName = nameof(ActionName);
    public const string ActionDescription = nameof(ActionDescription);
}
