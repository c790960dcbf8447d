/*
 * Holds the tokens and granted scopes from an OAuth2 grant, with the time they were obtained and
 * optional expiry times.
 */
namespace Silver.Models.Authorizations;

public class OAuth2TokenSet
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public string TokenType { get; set; }
    public DateTime ObtainedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? RefreshTokenExpiresAtUtc { get; set; }
    public string GrantedScopes { get; set; }
}
