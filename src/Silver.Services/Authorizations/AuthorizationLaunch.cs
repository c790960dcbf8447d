/*
 * Pairs a state string with a URL for starting authorization.
 */
namespace Silver.Services.Authorizations;

public sealed class AuthorizationLaunch
{
    public string State { get; set; }
    public string Url { get; set; }
}
