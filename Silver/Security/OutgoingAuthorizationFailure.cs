namespace Silver.Security;

public enum OutgoingAuthorizationFailure
{
    SignInRequired,
    TokenRequestFailed,
    ConnectionFailed,
    ProfileUnavailable,
    InvalidProfile,
    Configuration,
    RequestRejected,
    RequestForbidden,
    // The action runtime's name for a sign-in still needed: a web-service action waits for it (IsAuthorizationRetrySafe)
    // only while its request has not been sent; a 401 (RequestRejected) is raised without CanSignIn and is only reported.
    Unauthorized = SignInRequired
}
