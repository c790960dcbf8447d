namespace Silver.Configuration;

public class Reception
{
    // The page internal users start on.
    public string InternalStartpage { get; set; }

    // The page other users start on.
    public string ExternalStartpage { get; set; }
}
