namespace Silver.Configuration;

// Who may see a floor, room or controller: a basement call that answers true or false.
public class SecurityConfiguration
{
    public string Method { get; set; }

    public string MethodBasementCall { get; set; }

    public string Domain { get; set; }

    public string Identifier { get; set; }
}
