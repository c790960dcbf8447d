/*
 * Authorizes an OData request, reports a rejected token, and says whether a rejected read may
 * retry.
 */
namespace Silver.Security.Interfaces;

public interface IODataRequestAuthorizer
{
    Task AuthorizeAsync(SilverUserAccessToken context, HttpRequestMessage request, CancellationToken cancellationToken);

    Task RejectAsync(SilverUserAccessToken context, string accessToken);

    bool CanRetryRejectedRead(SilverUserAccessToken context);
}
