/*
 * Describes an outgoing authorization failure: the solution and profile involved, its category, an
 * optional HTTP status, and whether signing in or retrying can help.
 */
namespace Silver.Security;

// Derives from Exception, not InvalidOperationException: OutgoingAuthorizationService catches
// InvalidOperationException to rewrap provider faults and must let these (with CanSignIn) through.
public class OutgoingAuthorizationProblemException : Exception
{
    /// <summary>
    /// canSignIn and canRetryOperation default to false, so a problem only offers sign-in or retry
    /// when whoever throws it says so.
    /// </summary>
    public OutgoingAuthorizationProblemException(string solutionId, string profileId, OutgoingAuthorizationFailure category,
        string message, bool canSignIn = false, bool canRetryOperation = false, int? statusCode = null, Exception innerException = null)
        : base(message, innerException)
    {
        SolutionId = solutionId;
        ProfileId = profileId;
        Category = category;
        CanSignIn = canSignIn;
        CanRetryOperation = canRetryOperation;
        StatusCode = statusCode;
    }

    public string SolutionId { get; }
    public string ProfileId { get; }
    public OutgoingAuthorizationFailure Category { get; }
    public bool CanSignIn { get; }
    public bool CanRetryOperation { get; }
    public int? StatusCode { get; }
}
