using Silver.Configuration;
using Silver.Core;

namespace Silver.BusinessControllers;

// Sends the account mails (confirmation, password reset) of a solution.
public class UserManager
{
    public UserManager(SilverApplicationConfiguration applicationConfiguration, string solutionName,
        string physicalApplicationPath, string baseUrl)
    {
        ApplicationConfiguration = applicationConfiguration;
        SolutionName = solutionName;
        PhysicalApplicationPath = physicalApplicationPath;
        BaseUrl = baseUrl;
    }

    public SilverApplicationConfiguration ApplicationConfiguration { get; }

    public string SolutionName { get; }

    public string PhysicalApplicationPath { get; }

    public string BaseUrl { get; }

    public Errors Errors { get; set; } = new();

    public bool SendConfirmationMessage(string subject, string email, string firstName, string lastName,
        string userName, string password) => throw new NotImplementedException();

    public bool SendResetPasswordMessage(string email, string resetPasswordEmail, Guid userId, string userLanguage,
        string userName, string remoteIp) => throw new NotImplementedException();
}
