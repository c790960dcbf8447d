/*
 * Carries the authorization request fields and the token endpoint's JSON reply. The reply's
 * properties are serialized under their snake_case OAuth wire names.
 */
using System.Text.Json.Serialization;
namespace Silver.Services.Authentication
{
    public sealed record SilverMcpAuthorizationRequest(
        string ClientId,
        string RedirectUri,
        string Resource,
        string Scope,
        string Challenge,
        string ChallengeMethod);

    public sealed class SilverMcpTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; init; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; init; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; init; }

        [JsonPropertyName("scope")]
        public string Scope { get; init; }

        /// <summary>
        /// Unless an initializer sets another value, the reply always reports Bearer.
        /// </summary>
        [JsonPropertyName("token_type")]
        public string TokenType { get; init; } = "Bearer";
    }
}
