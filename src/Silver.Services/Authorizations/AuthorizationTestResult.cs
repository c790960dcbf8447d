/*
 * Carries a test message, two optional status values and whether login is required.
 */
namespace Silver.Services.Authorizations;

public sealed class AuthorizationTestResult
{
    public string Message { get; set; }
    public int? AnonymousStatus { get; set; }
    public int? AuthorizedStatus { get; set; }
    public bool RequiresLogin { get; set; }
}
