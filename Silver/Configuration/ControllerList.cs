namespace Silver.Configuration;

// A group of controller links in a room.
public class ControllerList
{
    public List<ControllerReference> Controllers { get; set; } = new();
}
