/*
 * Runs an in-memory authorization-code flow with PKCE (S256) that hands out Silver tokens as
 * access tokens. Authorize validates a request and stores a two-minute one-time code. Exchange
 * redeems that code with the matching verifier, creates a grant and issues a refresh token.
 * RefreshToken rotates the refresh token and swaps in a newly generated Silver token. Every public
 * method that touches state does so under stateLock and first purges expired entries, and one-time
 * codes and refresh tokens are stored only by their SHA-256 hex hash.
 */
namespace Silver.Services.Authentication;

using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps short-lived grant state in memory.
/// </summary>
public sealed class SilverMcpGrantService
{
    /// <summary>
    /// A SHA-256 digest is 32 bytes, which base64url-encodes without padding to exactly 43
    /// characters, so any other length cannot be an S256 challenge.
    /// </summary>
    private static readonly Regex ChallengePattern = new("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Verifiers must be 43 to 128 characters drawn only from letters, digits and . _ ~ -, so the
    /// ASCII encoding in CreateChallenge is lossless.
    /// </summary>
    private static readonly Regex VerifierPattern = new("^[A-Za-z0-9._~-]{43,128}$", RegexOptions.CultureInvariant);

    private readonly IOptionsMonitor<SilverMcpAuthOptions> optionsSource;
    private readonly TimeProvider clockSource;
    /// <summary>
    /// Keyed by the hash of the one-time code, never the code itself.
    /// </summary>
    private readonly Dictionary<string, Code> pendingCodes = [];
    /// <summary>
    /// Keyed by the grant's random id, which is never returned to callers.
    /// </summary>
    private readonly Dictionary<string, Grant> authorizedGrants = [];
    /// <summary>
    /// Keyed by refresh token hash; used entries stay until they expire so replays can be detected.
    /// </summary>
    private readonly Dictionary<string, Refresh> refreshTokens = [];
    /// <summary>
    /// Holds the latest raw Silver token for each grant, which RefreshToken needs in order to
    /// revalidate the session.
    /// </summary>
    private readonly Dictionary<string, string> currentAccessTokensByGrant = [];
    /// <summary>
    /// Guards all four dictionaries, which are not safe for concurrent use on their own.
    /// </summary>
    private readonly object stateLock = new();

    public SilverMcpGrantService(IOptionsMonitor<SilverMcpAuthOptions> optionsSource, TimeProvider clockSource)
    {
        this.optionsSource = optionsSource;
        this.clockSource = clockSource;
    }

    public bool IsValidRequest(SilverMcpAuthorizationRequest request)
    {
        SilverMcpAuthOptions settings = optionsSource.CurrentValue;
        string[] requestedScopes = GetScopes(request.Scope);
        // The redirect URI must match a registered one for that exact client, and scopes must be
        // non-empty, distinct and supported; for example "read read" fails the distinct check and
        // an empty scope yields zero entries.
        return settings.Clients.Any(client => client.ClientId == request.ClientId && client.RedirectUris.Contains(request.RedirectUri))
            && request.Resource == settings.Resource
            && request.ChallengeMethod == "S256"
            && request.Challenge is not null && ChallengePattern.IsMatch(request.Challenge)
            && requestedScopes.Length > 0
            && requestedScopes.Distinct().Count() == requestedScopes.Length
            && requestedScopes.All(scope => SilverMcpAuthOptions.SupportedScopes.Contains(scope));
    }

    // Silver must already identify the person before any temporary one-time code is returned.
    public string Authorize(SilverMcpAuthorizationRequest request, string silverToken)
    {
        if (!IsValidRequest(request) || string.IsNullOrWhiteSpace(silverToken))
        {
            return null;
        }

        lock (stateLock)
        {
            CleanupExpiredEntries();

            // One-time codes and grants share the same configured cap.
            if (pendingCodes.Count + authorizedGrants.Count >= optionsSource.CurrentValue.MaximumGrants)
            {
                return null;
            }

            string oneTimeCode = CreateRandomToken();
            // Only the hash is kept, so the raw code exists only in the return value; it expires
            // two minutes after issue.
            pendingCodes.Add(Hash(oneTimeCode), new Code(request, silverToken,
                clockSource.GetUtcNow().AddMinutes(2)));
            return oneTimeCode;
        }
    }

    // The verifier and client identity must match before the temporary code can be used.
    public SilverMcpTokenResponse Exchange(string code, string clientId, string redirectUri, string resource,
        string verifier, IUserService userService)
    {
        // The verifier format is checked before taking the lock, so malformed input costs no
        // locked work.
        if (string.IsNullOrEmpty(code) || verifier is null || !VerifierPattern.IsMatch(verifier))
        {
            return null;
        }

        Code pendingCode;
        string codeHash = Hash(code);
        lock (stateLock)
        {
            CleanupExpiredEntries();
            // A mismatch returns without removing the code, so it remains redeemable until it
            // expires.
            if (!pendingCodes.TryGetValue(codeHash, out pendingCode)
                || pendingCode.Request.ClientId != clientId
                || pendingCode.Request.RedirectUri != redirectUri
                || pendingCode.Request.Resource != resource
                || pendingCode.Request.Challenge != CreateChallenge(verifier))
            {
                return null;
            }

            // Remove before use so a concurrent request cannot redeem it twice.
            pendingCodes.Remove(codeHash);
        }

        // The code is already consumed, so failing here burns it; the request is rechecked against
        // the options as they are now.
        if (!IsValidRequest(pendingCode.Request) || !userService.ValidateCurrentToken(pendingCode.SilverToken))
        {
            return null;
        }

        lock (stateLock)
        {
            CleanupExpiredEntries();
            // Unlike Authorize, this cap counts only grants, since the pending code was just
            // removed.
            if (authorizedGrants.Count >= optionsSource.CurrentValue.MaximumGrants)
            {
                return null;
            }

            // The grant expires RefreshTokenHours from now, and storing only the hash of the
            // Silver token lets IsAccessTokenActive match it.
            var grant = new Grant(CreateRandomToken(), clientId, Hash(pendingCode.SilverToken), pendingCode.Request.Scope,
                clockSource.GetUtcNow().AddHours(optionsSource.CurrentValue.RefreshTokenHours));
            authorizedGrants.Add(grant.Id, grant);
            currentAccessTokensByGrant.Add(grant.Id, pendingCode.SilverToken);
            return CreateTokenResponse(grant, pendingCode.SilverToken);
        }
    }

    // Refresh tokens can be used once. While the Silver session is still valid, the same grant continues with a new access token.
    public SilverMcpTokenResponse RefreshToken(string refreshToken, string clientId, string resource, IUserService userService)
    {
        if (string.IsNullOrEmpty(refreshToken) || resource != optionsSource.CurrentValue.Resource)
        {
            return null;
        }

        string refreshTokenHash = Hash(refreshToken);
        Grant grant;
        string silverToken;

        lock (stateLock)
        {
            CleanupExpiredEntries();
            // The refresh token must lead to a live grant owned by the same client that still has
            // a current Silver token.
            if (!refreshTokens.TryGetValue(refreshTokenHash, out Refresh storedRefresh)
                || !authorizedGrants.TryGetValue(storedRefresh.GrantId, out grant)
                || grant.ClientId != clientId
                || !currentAccessTokensByGrant.TryGetValue(grant.Id, out silverToken))
            {
                return null;
            }

            if (storedRefresh.Used)
            {
                // Reuse is treated as evidence that this grant may be compromised.
                RemoveGrant(grant.Id);
                return null;
            }

            // Marking it used instead of deleting it lets a later replay reach the reuse branch
            // above.
            refreshTokens[refreshTokenHash] = storedRefresh with { Used = true };
        }

        // The Silver token check runs outside the lock so it cannot block other token requests.
        string renewedSilverToken = userService.ValidateCurrentToken(silverToken) ? userService.GenerateToken() : null;
        lock (stateLock)
        {
            CleanupExpiredEntries();
            // Between the two locks the grant may have been revoked or expired, and a missing
            // grant or a failed renewal ends the whole grant.
            if (string.IsNullOrWhiteSpace(renewedSilverToken) || !authorizedGrants.ContainsKey(grant.Id))
            {
                RemoveGrant(grant.Id);
                return null;
            }

            // Used refresh tokens accumulate until the grant expires, so their total is capped;
            // with MaximumGrants of 10 the limit is 1000 entries.
            if (refreshTokens.Count >= optionsSource.CurrentValue.MaximumGrants * 100)
            {
                RemoveGrant(grant.Id);
                return null;
            }

            // Replacing the hash means the previous Silver token stops counting as active in
            // IsAccessTokenActive.
            grant = grant with { SilverTokenHash = Hash(renewedSilverToken) };
            authorizedGrants[grant.Id] = grant;
            currentAccessTokensByGrant[grant.Id] = renewedSilverToken;
            return CreateTokenResponse(grant, renewedSilverToken);
        }
    }

    public bool IsAccessTokenActive(string silverToken)
    {
        if (string.IsNullOrWhiteSpace(silverToken))
        {
            return false;
        }

        string tokenHash = Hash(silverToken);
        lock (stateLock)
        {
            CleanupExpiredEntries();
            // This is a linear scan over all grants on every call.
            return authorizedGrants.Values.Any(grant => grant.SilverTokenHash == tokenHash);
        }
    }

    public void Revoke(string refreshToken, string clientId)
    {
        if (string.IsNullOrEmpty(refreshToken))
        {
            return;
        }

        lock (stateLock)
        {
            CleanupExpiredEntries();
            // A used refresh token still revokes its grant, and a clientId mismatch is ignored
            // without any signal.
            if (refreshTokens.TryGetValue(Hash(refreshToken), out Refresh storedRefresh)
                && authorizedGrants.TryGetValue(storedRefresh.GrantId, out Grant grant)
                && grant.ClientId == clientId)
            {
                RemoveGrant(grant.Id);
            }
        }
    }

    /// <summary>
    /// This must be called while holding stateLock because it adds to refreshTokens.
    /// </summary>
    private SilverMcpTokenResponse CreateTokenResponse(Grant grant, string silverToken)
    {
        string refreshToken = CreateRandomToken();
        // The refresh token inherits the grant's expiry, so rotation never extends the grant's
        // lifetime.
        refreshTokens.Add(Hash(refreshToken), new Refresh(grant.Id, grant.Expires, false));
        return new SilverMcpTokenResponse
        {
            AccessToken = silverToken,
            RefreshToken = refreshToken,
            ExpiresIn = GetRemainingLifetime(silverToken),
            Scope = grant.Scope
        };
    }

    // Silver configures the access token lifetime. Using its remaining lifetime keeps MCP metadata aligned with that.
    private int GetRemainingLifetime(string silverToken)
    {
        var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        try
        {
            DateTime expiresAt = tokenHandler.ReadJwtToken(silverToken).ValidTo;
            // ValidTo is UTC; for example, expiry at 10:05:00 with now at 10:00:00 gives 300, and
            // an already expired token is clamped to 0.
            return Math.Max(0, (int)(expiresAt - clockSource.GetUtcNow().UtcDateTime).TotalSeconds);
        }
        catch (ArgumentException)
        {
            // An unreadable token reports no remaining lifetime.
            return 0;
        }
    }

    /// <summary>
    /// Callers must hold stateLock.
    /// </summary>
    private void CleanupExpiredEntries()
    {
        DateTimeOffset now = clockSource.GetUtcNow();

        // Keys are collected first so the dictionaries can be changed safely in the loops.
        string[] expiredCodes = pendingCodes.Where(entry => entry.Value.Expires <= now).Select(entry => entry.Key).ToArray();
        foreach (string key in expiredCodes)
        {
            pendingCodes.Remove(key);
        }

        string[] expiredGrants = authorizedGrants.Where(entry => entry.Value.Expires <= now).Select(entry => entry.Key).ToArray();
        foreach (string id in expiredGrants)
        {
            // RemoveGrant also drops the grant's current Silver token.
            RemoveGrant(id);
        }

        string[] expiredRefreshTokens = refreshTokens.Where(entry => entry.Value.Expires <= now).Select(entry => entry.Key).ToArray();
        foreach (string key in expiredRefreshTokens)
        {
            refreshTokens.Remove(key);
        }
    }

    // Refresh tokens of a removed grant no longer resolve to a session.
    private void RemoveGrant(string grantId)
    {
        // Its refresh token entries remain until their own expiry, which equals the grant's.
        authorizedGrants.Remove(grantId);
        currentAccessTokensByGrant.Remove(grantId);
    }

    private static string CreateChallenge(string verifier)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(verifier);
        // Yields the 43-character base64url form that ChallengePattern requires.
        return Base64UrlEncoder.Encode(SHA256.HashData(bytes));
    }

    private static string[] GetScopes(string scope)
    {
        // Scopes are separated by single spaces, and empty pieces from repeated spaces are
        // dropped; a null scope yields an empty array.
        return (scope ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string CreateRandomToken()
    {
        // 32 random bytes encode to a 43-character base64url string.
        return Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
    }

    private static string Hash(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // Produces 64 uppercase hex characters used as dictionary keys.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Keeps the raw Silver token until redemption, because Exchange must revalidate it and hand it
    /// out.
    /// </summary>
    private sealed record Code(SilverMcpAuthorizationRequest Request, string SilverToken, DateTimeOffset Expires);
    private sealed record Grant(string Id, string ClientId, string SilverTokenHash, string Scope, DateTimeOffset Expires);
    /// <summary>
    /// Used records whether the token has been redeemed once.
    /// </summary>
    private sealed record Refresh(string GrantId, DateTimeOffset Expires, bool Used);
}
