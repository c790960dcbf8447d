/*
 * Reads and writes stored authorizations by solution and key, and clears by solution, profile and
 * fingerprint.
 */
namespace Silver.Services.Authorizations;

public interface IAuthorizationTokenStore
{
    Task<StoredAuthorization?> ReadAsync(string solutionId, string key);

    Task WriteAsync(string solutionId, string key, StoredAuthorization value);

    Task ClearProfileAsync(string solutionId, string profileId, string fingerprint);
}
