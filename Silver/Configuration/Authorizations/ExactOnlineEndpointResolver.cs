using Silver.Models.Authorizations;

namespace Silver.Configuration.Authorizations;

// An Exact Online domain takes its API base URL from the region of its OAuth profile: both endpoints must be on
// the same regional host (start.exactonline.nl, .be, ...).
public static class ExactOnlineEndpointResolver
{
    static readonly string[] Hosts =
    [
        "start.exactonline.nl", "start.exactonline.be", "start.exactonline.de", "start.exactonline.co.uk",
        "start.exactonline.com", "start.exactonline.es", "start.exactonline.fr"
    ];

    public static bool TryResolveBaseUrl(AuthorizationProfile profile, out string baseUrl)
    {
        baseUrl = null;
        if (profile?.Type != AuthorizationType.OAuth2 || profile.OAuth2 == null
            || !Uri.TryCreate(profile.OAuth2.TokenEndpoint, UriKind.Absolute, out var token)
            || !Uri.TryCreate(profile.OAuth2.AuthorizationEndpoint, UriKind.Absolute, out var authorize)
            || token.Scheme != Uri.UriSchemeHttps || authorize.Scheme != Uri.UriSchemeHttps
            || !Hosts.Contains(token.Host, StringComparer.OrdinalIgnoreCase)
            || !string.Equals(token.Host, authorize.Host, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        baseUrl = "https://" + token.Host.ToLowerInvariant() + "/api/v1";
        return true;
    }
}
