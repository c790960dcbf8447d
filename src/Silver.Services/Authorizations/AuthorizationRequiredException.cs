/*
 * Signals that an outgoing request needs the user to sign in, reported as a SignInRequired
 * failure.
 */
using Silver.Security;
namespace Silver.Services.Authorizations;

/// <summary>Exposes a safe authorization challenge without leaking credentials.</summary>
public sealed class AuthorizationRequiredException : OutgoingAuthorizationProblemException
{
    public AuthorizationRequiredException() : this(null, null) { }

    public AuthorizationRequiredException(string solutionId, string profileId) : this(solutionId, profileId, true) { }

    /// <summary>
    /// canSignIn picks the message and fills both trailing base flags; the two shorter constructors
    /// set it to true.
    /// </summary>
    public AuthorizationRequiredException(string solutionId, string profileId, bool canSignIn)
        : base(solutionId, profileId, OutgoingAuthorizationFailure.SignInRequired,
            canSignIn ? "Authorization required. Sign in through the provider." : "This per-user authorization requires a signed-in user session.",
            canSignIn, canSignIn)
    {
    }
}
