/*
 * Takes outgoing authorization problems: Report accepts one without a result, while ResolveAsync
 * returns whether it was resolved.
 */
using Microsoft.AspNetCore.Components;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Security;

namespace Silver.Services.Authorizations;

public interface IActionAuthorizationResolver
{
    void Report(OutgoingAuthorizationProblemException problem);

    Task<bool> ResolveAsync(OutgoingAuthorizationProblemException problem, CancellationToken cancellationToken);
}
