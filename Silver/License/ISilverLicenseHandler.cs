/*
 * Declares a license handler: the current key, error texts, key validation and asynchronous token
 * authorization per solution and user IP.
 */
namespace Silver.License;

public interface ISilverLicenseHandler
{
    string LicenseKey { get; }
    string ValidationError { get; }
    string Error { get; }

    bool ValidateLicense(string licenseKey);

    Task<string> AuthorizeToken(string key, string solutionName, string userIp);
}
