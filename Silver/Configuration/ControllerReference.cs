namespace Silver.Configuration;

// A link to a business controller in a room.
public class ControllerReference
{
    public bool Active { get; set; }

    public SecurityConfiguration Security { get; set; }

    // The link's target window, e.g. "_blank".
    public string Target { get; set; }
}
