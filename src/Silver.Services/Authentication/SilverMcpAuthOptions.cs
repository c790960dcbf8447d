/*
 * Holds the OAuth settings for the configuration section named by SectionName, and checks them
 * before use. IsValid first rejects a malformed issuer or out-of-range limits. It then requires
 * unique, non-blank client ids, each with at least one acceptable redirect URI. Resource is
 * derived from Issuer on every read, so it always follows the current issuer value.
 */
namespace Silver.Services.Authentication
{
    /// <summary>
    /// Represents SilverService's centrally managed MCP OAuth configuration.
    /// Client registrations describe approved applications.
    /// </summary>
    public sealed class SilverMcpAuthOptions
    {
        public const string SectionName = "SilverMcpAuthentication";
        public static readonly string[] SupportedScopes = ["action.spec.read", "solution.metadata.read"];
        public string Issuer { get; set; }
        public string Resource => Issuer?.TrimEnd('/') + "/mcp";
        public int RefreshTokenHours { get; set; } = 24;
        public int MaximumGrants { get; set; } = 10_000;
        public List<SilverMcpClient> Clients { get; set; } = [];

        /// <summary>
        /// Validates that authorization metadata points to a stable HTTPS SilverService origin and that
        /// every configured public client has unambiguous, safe redirect URI matching behavior.
        /// </summary>
        public bool IsValid()
        {
            if (!Uri.TryCreate(Issuer, UriKind.Absolute, out Uri issuer) ||
                issuer.Scheme != Uri.UriSchemeHttps ||
                issuer.AbsolutePath != "/" ||
                issuer.Query.Length != 0 ||
                issuer.Fragment.Length != 0 ||
                issuer.UserInfo.Length != 0 ||
                Issuer.EndsWith('/') ||
                RefreshTokenHours is < 1 or > 720 ||
                MaximumGrants is < 1 or > 100_000 ||
                Clients is null || Clients.Count == 0)
            {
                return false;
            }

            // Ordinal comparison treats ids that differ only in case as distinct. Any duplicate
            // makes this count smaller than Clients.Count and fails validation.
            int distinctClients = Clients.Select(client => client.ClientId).Distinct(StringComparer.Ordinal).Count();
            // A null RedirectUris yields null from ?.Count, and null > 0 is false, so that client
            // fails validation instead of throwing.
            return distinctClients == Clients.Count && Clients.All(client =>
                !string.IsNullOrWhiteSpace(client.ClientId) &&
                client.RedirectUris?.Count > 0 &&
                client.RedirectUris.All(IsRedirectUri));
        }

        /// <summary>
        /// Plain HTTP is accepted only for loopback hosts. Every other redirect must use HTTPS, and
        /// no redirect may carry a fragment or user info.
        /// </summary>
        private static bool IsRedirectUri(string value)
            => Uri.TryCreate(value, UriKind.Absolute, out Uri redirectUri) &&
               redirectUri.Fragment.Length == 0 && redirectUri.UserInfo.Length == 0 &&
               (redirectUri.Scheme == Uri.UriSchemeHttps ||
                (redirectUri.Scheme == Uri.UriSchemeHttp && redirectUri.IsLoopback));
    }

    public sealed class SilverMcpClient
    {
        public string ClientId { get; set; }
        public List<string> RedirectUris { get; set; } = [];
    }
}
