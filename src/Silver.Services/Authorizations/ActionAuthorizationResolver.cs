/*
 * Finds the problem's profile in the static application configuration. When the user is signed in,
 * not anonymous, and the profile needs user authorization, it creates a login ticket and posts its
 * link as a warning. It then polls every second for unexpired credentials and gives up after ten
 * minutes. Every other case, and a timeout, ends in an error notification and false; a cancel from
 * the caller propagates.
 */
using Microsoft.AspNetCore.Components;
using Silver.BusinessControllers;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.Authorizations;
using Silver.Security;

namespace Silver.Services.Authorizations;

// Resolves an authorization problem of a running action: a profile that needs the user's sign-in gets a sign-in link
// (shown as a notification) and the action waits until the sign-in has stored a token; other problems are reported.
public sealed class ActionAuthorizationResolver : IActionAuthorizationResolver
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    // As long as the provider's login flow may take (OutgoingAuthorizationService keeps it 10 minutes).
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(10);

    private readonly OutgoingAuthorizationService authorizations;
    private readonly IUserService userService;
    private readonly NavigationManager navigation;

    public ActionAuthorizationResolver(OutgoingAuthorizationService authorizations, IUserService userService,
        NavigationManager navigation)
    {
        this.authorizations = authorizations;
        this.userService = userService;
        this.navigation = navigation;
    }

    public void Report(OutgoingAuthorizationProblemException problem)
    {
        userService.SetNotification(new Notification
        {
            Title = "Authorization required",
            Message = problem.Message,
            TypeOfNotification = INotification.NotificationType.Error
        });
    }

    public async Task<bool> ResolveAsync(OutgoingAuthorizationProblemException problem, CancellationToken cancellationToken)
    {
        // A missing solution, Authorizations object or matching profile gives null, and the check
        // below turns that into a report.
        AuthorizationProfile profile = SilverApplicationConfiguration.StaticApplicationConfiguration?.Solutions
            .FirstOrDefault(solution => solution.ID == problem.SolutionId)?.Authorizations?.Profiles
            .FirstOrDefault(item => item.ProfileId == problem.ProfileId);
        SilverUserSession user = userService.GetLoggedInUser(null);
        // Without a profile needing user sign-in, or without a real signed-in user, no ticket can
        // help, so the resolver reports at once and returns false.
        if (profile is not { RequiresUserAuthorization: true } || user == null || user.IsAnonymous)
        {
            Report(problem);
            return false;
        }

        string userId = user.LoggedInUserID.ToString();
        string link = authorizations.CreateLoginTicket(problem.SolutionId, profile, userId, navigation.BaseUri, userId);
        userService.SetNotification(new Notification
        {
            Title = "Sign in to continue",
            Message = $"{problem.Message} Open {link} to sign in; the action continues afterwards.",
            TypeOfNotification = INotification.NotificationType.Warning
        });

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on the caller's token or after SignInTimeout, whichever comes
        // first.
        timeout.CancelAfter(SignInTimeout);
        try
        {
            // Credentials are checked before the first delay, so a token that is already stored
            // returns true with no wait.
            while (!await authorizations.HasUnexpiredCredentialsAsync(problem.SolutionId, profile, userId))
            {
                await Task.Delay(PollInterval, timeout.Token);
            }

            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout lands here. The filter lets a cancel of the caller's token
            // propagate as OperationCanceledException instead of being reported.
            Report(problem);
            return false;
        }
    }
}
