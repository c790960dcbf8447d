/*
 * Builds the account mails of a solution and sends them over SMTP with that solution's mail
 * settings. The confirmation mail goes to the solution given at construction. A reset request
 * first stores a fresh token for the user in a dictionary shared by every instance, then mails a
 * link that carries it. Without a solution name, the user's solution is read from the central
 * store. Failures are added to Errors and reported as false.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;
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

    // The token of each user's last mailed reset link, by user id.
    public static ConcurrentDictionary<Guid, Guid> ResetTokens { get; } = new();

    public bool SendConfirmationMessage(string subject, string email, string firstName, string lastName,
        string userName, string password) =>
        Send(SolutionName, email, subject,
            $"Dear {firstName} {lastName}".TrimEnd() + $",\n\nYour account {userName} was created; your password is {password}.\n{BaseUrl}");

    // Mails the reset link; resetPasswordEmail is the access controller's text for it ({link} and {username} are
    // filled in), and the mail settings are those of the user's solution.
    public bool SendResetPasswordMessage(string email, string resetPasswordEmail, Guid userId, string userLanguage,
        string userName, string remoteIp)
    {
        // The token is stored before sending, so it stays even if the mail fails, and each new
        // request replaces the user's earlier token.
        Guid token = ResetTokens[userId] = Guid.NewGuid();
        // Trimming the slash joins the parts with a single '/'; a null BaseUrl leaves the link
        // starting with "/resetpassword".
        string link = $"{BaseUrl?.TrimEnd('/')}/resetpassword/{userId}/{token}";
        string text = string.IsNullOrEmpty(resetPasswordEmail)
            ? "A new password was asked for {username}. Choose it here: {link}"
            : resetPasswordEmail;
        string solutionName = SolutionName;
        if (string.IsNullOrEmpty(solutionName))
        {
            solutionName = CentralStore.QueryOne(ApplicationConfiguration.ApplicationDocument, "SilverUser",
                AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID, "SELECT * FROM USERS WHERE USERID = ?", userId)?
                .Data.Property(AccessControllerFacadeConstants.COLUMNNAME_USERS_SOLUTIONNAME).ValueToString;
        }

        return Send(solutionName, email, "Reset password", text.Replace("{link}", link).Replace("{username}", userName));
    }

    private bool Send(string solutionName, string to, string subject, string body)
    {
        // The solution is matched by exact, case-sensitive name.
        SilverSolutionConfiguration solution = ApplicationConfiguration.Solutions.Find(s => s.Name == solutionName);
        // Errors is not cleared here, so messages from earlier sends on this instance remain.
        if (string.IsNullOrEmpty(solution?.SmtpServerAddress))
        {
            Errors.Add(new Error($"No mail server is set for the solution {solutionName}."));
            return false;
        }

        try
        {
            using SmtpClient client = new(solution.SmtpServerAddress, solution.SmtpServerPort) { EnableSsl = solution.EnableSSL };
            // Credentials are set only when a user name is configured.
            if (!string.IsNullOrEmpty(solution.SmtpServerUsername))
            {
                client.Credentials = new NetworkCredential(solution.SmtpServerUsername, solution.SmtpServerPassword);
            }

            client.Send(new MailMessage(solution.MailFromAddress, to, subject, body));
            return true;
        }
        catch (Exception e) when (e is SmtpException or FormatException or InvalidOperationException)
        {
            Errors.Add(new Error("The mail could not be sent: " + e.Message));
            return false;
        }
    }
}
