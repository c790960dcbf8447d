namespace Silver.Configuration;

// A menu entry of a floor, with the controllers it opens.
public class Room
{
    public string RoomID { get; set; }

    public bool Active { get; set; }

    public bool InternalAllowed { get; set; }

    public bool ExternalAllowed { get; set; }

    public SecurityConfiguration Security { get; set; }

    public List<ControllerList> ControllerList { get; set; } = new();
}
