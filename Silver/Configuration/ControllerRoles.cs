namespace Silver.Configuration;

// The roles a user controller knows: each role is a controller of its own.
public class ControllerRoles
{
    public List<ControllerRole> Roles { get; set; } = new();
}
