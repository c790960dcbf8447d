namespace Silver.Models.EditModel;

// Shared by the edit models of one definition (a business entity and its lists, a controller and its SBE).
public class ChangeTracker
{
    public bool IsChanged { get; set; }

    public void Reset() => IsChanged = false;
}
