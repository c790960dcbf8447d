namespace Silver.Configuration;

// A menu group of the building; a floor whose id starts with "root" is shown as links.
public class Floor
{
    public string FloorID { get; set; }

    public bool Active { get; set; }

    public bool InternalAllowed { get; set; }

    public bool ExternalAllowed { get; set; }

    public SecurityConfiguration Security { get; set; }

    public List<Room> Rooms { get; set; } = new();
}
