// Stand-in for Silver's licence handler and its licence server: it holds no licence, validates none and authorizes no token.
namespace Silver.License;

public class SilverLicenseHandler : ISilverLicenseHandler
{
    private const string Refused = "No Silver licence is available here.";

    public string LicenseKey => null;

    public string ValidationError => Refused;

    public string Error => Refused;

    public bool ValidateLicense(string licenseKey) => false;

    public Task<string> AuthorizeToken(string key, string solutionName, string userIp) => Task.FromResult<string>(null);
}
