namespace Silver.Security;

// Who asks for an OData request and which solution profile authorizes it.
public class SilverUserAccessToken
{
    public string SolutionId { get; set; }
    public string UserID { get; set; }
    public string AuthorizationProfileId { get; set; }
}
