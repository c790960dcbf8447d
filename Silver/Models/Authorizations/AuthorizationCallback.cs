namespace Silver.Models.Authorizations;

// The redirect URI registered with providers for the interactive code flow, beside api/authorizations/start.
public static class AuthorizationCallback
{
    public static string GetUri(string baseUri) => new Uri(new Uri(baseUri), "api/authorizations/callback").AbsoluteUri;
}
