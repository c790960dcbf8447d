namespace Silver.Core;

// A request the runtime hands to the UI, e.g. to open an entity form ("CreateEntity", "UpdateEntity") with its arguments.
public class SilverActionRequest
{
    public SilverActionRequest()
    {
    }

    public SilverActionRequest(string actionName, Dictionary<string, object> parameters)
    {
        ActionName = actionName;
        Parameters = parameters ?? new();
    }

    public string ActionName { get; set; }

    public Dictionary<string, object> Parameters { get; set; } = new();
}
