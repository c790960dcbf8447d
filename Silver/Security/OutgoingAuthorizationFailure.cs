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
    // The action runtime names the 401 rejection Unauthorized.
    Unauthorized = RequestRejected
}
