/*
 * Authorizes OData requests by finding the outgoing profile for the token's solution and profile
 * IDs in the static application configuration. It then hands the request or rejected token to the
 * shared OutgoingAuthorizationService along with the user ID. As a hosted service, it installs
 * itself as ODataRequestAuthorization.Current on start and clears that slot on stop.
 */
using System.Net.Http;

using Microsoft.Extensions.Hosting;

using Silver.Configuration;
using Silver.Security;
using Silver.Security.Interfaces;

namespace Silver.Services.Authorizations;

/// <summary>Authorizes OData requests with the outgoing profile selected for the user's solution.</summary>
public sealed class ODataProfileAuthorizer : IODataRequestAuthorizer, IHostedService
{
    private readonly OutgoingAuthorizationService authorizer;
    public ODataProfileAuthorizer(OutgoingAuthorizationService authorizer) => this.authorizer = authorizer;

    /// <summary>
    /// A missing configuration, solution, Authorizations block or matching profile yields null,
    /// which becomes a Configuration failure.
    /// </summary>
    private static Silver.Models.Authorizations.AuthorizationProfile Resolve(SilverUserAccessToken context)
        => SilverApplicationConfiguration.StaticApplicationConfiguration?.Solutions
               .FirstOrDefault(item => item.ID == context.SolutionId)?.Authorizations?.Profiles
               .FirstOrDefault(item => item.ProfileId == context.AuthorizationProfileId)
           ?? throw new OutgoingAuthorizationProblemException(context.SolutionId, context.AuthorizationProfileId,
               OutgoingAuthorizationFailure.Configuration, "The OData authorization profile is unavailable. Select an available profile in the domain settings.");

    public Task AuthorizeAsync(SilverUserAccessToken context, HttpRequestMessage request, CancellationToken cancellationToken)
        => authorizer.AuthorizeRequestAsync(context.SolutionId, Resolve(context), context.UserID, request,
            cancellationToken);

    public Task RejectAsync(SilverUserAccessToken context, string accessToken)
        => authorizer.ExpireRejectedTokenAsync(context.SolutionId, Resolve(context), context.UserID, accessToken);

    /// <summary>
    /// Rejected reads are retried only for profiles of type None; Resolve still throws when the
    /// profile is missing.
    /// </summary>
    public bool CanRetryRejectedRead(SilverUserAccessToken context)
        => Resolve(context).Type == Silver.Models.Authorizations.AuthorizationType.None;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ODataRequestAuthorization.Current = this;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The reference check leaves an authorizer installed by another instance in place when
        // this one stops.
        if (ReferenceEquals(ODataRequestAuthorization.Current, this))
        {
            ODataRequestAuthorization.Current = null;
        }

        return Task.CompletedTask;
    }
}
