/*
 * Exercises the user service against the sample application's users: log-in and log-out, partner
 * log-in, JWT tokens, roles and impersonation, user registration and blocking, users created for
 * the solution's people, and password resets by mail. LogIn gives a test a fresh scope already
 * signed in, and sessions carried by tokens are read back in later scopes. Mail lands in
 * SampleApplication.Mail, where a test notes the message count before acting and reads the new
 * message at that index. Where later tests log in with shared users, a test that changes them puts
 * them back.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.ViewModels;
using Silver.Security;
using Xunit;
using static Silver.Core.SilverActionResult;

namespace Silver.Services.Tests;

// Jobs B: log in and out, partners, tokens, roles, impersonation, user administration and password reset.
[Collection(nameof(GlobalConfiguration))]
public class UserServiceTests
{
    /// <summary>
    /// Creates a new scope, logs the user in and fails the calling test if the log-in reported any
    /// error; the caller disposes the returned scope.
    /// </summary>
    internal static async Task<IServiceScope> LogIn(string userName, string password)
    {
        IServiceScope scope = SampleApplication.CreateScope();
        IUserService users = scope.ServiceProvider.GetRequiredService<IUserService>();
        await users.Login(new LoginViewModel { UserName = userName, Password = password }, "http", "127.0.0.1");
        Assert.Empty(users.Errors);
        return scope;
    }

    // The text of a mail, its quoted-printable line breaks undone.
    private static string Body(SmtpSink.ReceivedMail mail) => mail.Data.Replace("=\r\n", "");

    private static IUserService Users(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<IUserService>();

    [Fact]
    public async Task AUserLogsInWithOrWithoutTheSolutionInTheNameAndLogsOut()
    {
        using IServiceScope scope = await LogIn("admin", "admin");
        SilverUserSession session = Users(scope).GetLoggedInUser();
        // Logging in without a solution in the name still picks the solution, here Demo.
        Assert.Equal("Demo", session.CurrentSolution);
        Assert.Equal("1", session.CurrentUserControllerID);
        // The user's row of the solution's user controller joins the credentials.
        Assert.Equal("Ada", session.CurrentUserCredentials.Find(p => p.Name == "FirstName").Value);
        Assert.Equal(UserType.InternalUser, Users(scope).GetCurretUserType());
        // After log-out there is no session and the user type falls back to anonymous.
        await Users(scope).Logout();
        Assert.Null(Users(scope).GetLoggedInUser());
        Assert.Equal(UserType.AnonymousUser, Users(scope).GetCurretUserType());

        using IServiceScope external = await LogIn("Demo\\eva", "welcome");
        Assert.Equal(UserType.ExternalUser, Users(external).GetCurretUserType());
    }

    /// <summary>
    /// Every refusal gives the same single message, so the message does not tell which check
    /// failed.
    /// </summary>
    [Theory]
    [InlineData("admin", "wrong")]
    [InlineData("nobody", "welcome")]
    [InlineData("blocked", "welcome")]
    [InlineData("expired", "welcome")]
    public async Task AWrongPasswordAnUnknownBlockedOrExpiredUserIsRefused(string userName, string password)
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        await Users(scope).Login(new LoginViewModel { UserName = userName, Password = password }, "http", "127.0.0.1");
        Assert.Null(Users(scope).GetLoggedInUser());
        Assert.Equal("Username or password is wrong!", Assert.Single(Users(scope).Errors).Message);
    }

    [Fact]
    public async Task APartnerLogsInAndIsRestoredFromItsToken()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        await Users(scope).LoginAsPartner(new LoginViewModel { UserName = "partner", Password = "partner" }, "127.0.0.1");
        Assert.True(Users(scope).PartnerSessionExists);
        // The token is made from the logged-in partner's ID.
        string token = Users(scope).GenerateToken(Users(scope).GetLoggedInPartner().CurrentPartner.ToString(), true);

        using IServiceScope later = SampleApplication.CreateScope();
        // A scope that never logged in gets the same partner back from the token alone.
        Assert.Equal(Users(scope).GetLoggedInPartner().CurrentPartner, Users(later).GetLoggedInPartner(token).CurrentPartner);

        await Users(later).LoginAsPartner(new LoginViewModel { UserName = "partner", Password = "admin" }, "127.0.0.1");
        // A wrong partner password adds this error among the scope's errors.
        Assert.Contains(Users(later).Errors, e => e.Message == "A Partner Login is required!");
    }

    [Fact]
    public async Task ATokenRestoresTheSessionUntilItIsTamperedWithOrExpired()
    {
        using IServiceScope scope = await LogIn("admin", "admin");
        string token = Users(scope).GenerateToken();
        // The token's claims include the user's roles, read here without validating the signature.
        Assert.Contains(new JwtSecurityTokenHandler().ReadJwtToken(token).Claims, c => c.Type == "role" && c.Value == "USERMANAGER");

        using IServiceScope later = SampleApplication.CreateScope();
        // A new scope restores the session from the token while it is still among the recent
        // sessions.
        Assert.Equal("1", Users(later).GetLoggedInUser(token).CurrentUserControllerID);

        // Not among the recent sessions any more: the session is built again from the central store.
        UserService.RecentSilverUserSessions.Clear();
        using IServiceScope restarted = SampleApplication.CreateScope();
        // The rebuilt session still carries the user's claims, such as the department.
        Assert.Contains(Users(restarted).GetLoggedInUser(token).UserClaims, c => c.Value == "Sales" && c.ValueType == "Department");

        // Changing the last two characters alters the signature: a token ending in AQ becomes BA,
        // any other ending becomes AA, so the text always differs.
        string tampered = token[..^2] + (token[^2] == 'A' ? "BA" : "AA");
        Assert.False(Users(restarted).ValidateCurrentToken(tampered));
        JwtSecurityTokenHandler handler = new();
        // Signed with the secret that CreateScope configures, with a lifetime that ended two days
        // ago.
        string expired = handler.WriteToken(handler.CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, Users(scope).GetLoggedInUser().LoggedInUserID.ToString())]),
            Issuer = "http://mysite.com",
            Audience = "http://myaudience.com",
            NotBefore = DateTime.UtcNow.AddDays(-9),
            Expires = DateTime.UtcNow.AddDays(-2),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes("a test secret that is long enough for HS256 signing")), SecurityAlgorithms.HmacSha256Signature)
        }));
        Assert.False(Users(restarted).ValidateCurrentToken(expired));
        using IServiceScope anonymous = SampleApplication.CreateScope();
        // An expired token gives no session, even in a scope that never logged in.
        Assert.Null(Users(anonymous).GetLoggedInUser(expired));
    }

    [Fact]
    public async Task RolesDecideImpersonationWhichStartsAndEnds()
    {
        using IServiceScope scope = await LogIn("admin", "admin");
        IUserService users = Users(scope);
        // The role code is USERMANAGER, so the role check ignores case.
        Assert.True(users.UserInRole("usermanager"));
        Assert.Equal(["Sales", "USERMANAGER"], users.GetUserRoles().Select(r => r.Data.Property("Code").ValueToString));
        // The admin may impersonate user 2; the checks below show this right is lost while
        // impersonating and is missing for the other user logged in at the end.
        Assert.True(users.AllowImpersonation("2"));

        // Impersonating switches the current user and the user controller ID, while LoggedInUserID
        // keeps the admin.
        users.ImpersonateUser("2");
        SilverUserSession session = users.GetLoggedInUser();
        Assert.Equal(new Guid("b1000000-0000-0000-0000-000000000002"), session.CurrentUser);
        Assert.Equal("2", session.CurrentUserControllerID);
        // Roles follow the impersonated user, so the manager role and further impersonation are
        // gone.
        Assert.False(users.UserInRole("usermanager"));
        Assert.False(users.AllowImpersonation("3"));

        // Ending the impersonation restores the logged-in user and clears the original controller
        // ID to an empty string.
        users.ExistImpersonation();
        Assert.Equal(session.LoggedInUserID, session.CurrentUser);
        Assert.Equal("", session.OriginalUserControllerID);

        using IServiceScope jan = await LogIn("jan", "welcome");
        Assert.False(Users(jan).AllowImpersonation("1"));
    }

    [Fact]
    public async Task UsersAreRegisteredUpdatedBlockedAndUnblocked()
    {
        using IServiceScope scope = await LogIn("admin", "admin");
        IUserService users = Users(scope);
        Guid internalUsers = new("a1000000-0000-0000-0000-000000000001");
        NewSilverUserViewModel registered = new()
        {
            UserId = Guid.NewGuid(), SolutionName = "Demo", UserName = "Demo\\registered", HashedPassword = SecurityUtils.HashCode("pw"),
            Email = "registered@demo.local", AccessControllerID = internalUsers, UserControllerID = "7"
        };
        // A second registration with the same view model is refused.
        Assert.True(users.RegisterNewSilverUser(registered));
        Assert.False(users.RegisterNewSilverUser(registered));
        // Registered with the expiry date of 2025-12-31, which has passed.
        await users.Login(new LoginViewModel { UserName = "registered", Password = "pw" }, "http", "127.0.0.1");
        Assert.NotEmpty(users.Errors);

        Guid userId = Guid.NewGuid();
        // This positional overload takes the expiry date, set a year ahead so the user can log in.
        Assert.True(users.RegisterNewSilverUser(userId, "Demo", "Demo\\newcomer", SecurityUtils.HashCode("pw"), "new@demo.local",
            internalUsers, "nl", null, null, null, DateTime.Today.AddYears(1), "8"));
        SilverBusinessEntity user = (SilverBusinessEntity)(await users.GetSilverUser(userId)).ResultObject;
        user.Data.Property("EMAIL").Value = "newcomer@demo.local";
        // The changed e-mail is written and then read back through GetSilverUser.
        Assert.Equal(SilverActionsResults.Success, (await users.UpdateSilverUser(user)).Result);
        Assert.Equal("newcomer@demo.local", ((SilverBusinessEntity)(await users.GetSilverUser(userId)).ResultObject).Data.Property("EMAIL").Value);

        // Blocking makes the next log-in fail; unblocking lets the same credentials in, and this
        // scope's session becomes the new user's.
        await users.BlockSilverUser(userId);
        Assert.True((bool)(await users.IsSilverUserBlocked(userId)).ResultObject);
        await users.Login(new LoginViewModel { UserName = "newcomer", Password = "pw" }, "http", "127.0.0.1");
        Assert.NotEmpty(users.Errors);
        await users.UnBlockSilverUser(userId);
        Assert.False((bool)(await users.IsSilverUserBlocked(userId)).ResultObject);
        await users.Login(new LoginViewModel { UserName = "newcomer", Password = "pw" }, "http", "127.0.0.1");
        Assert.Equal(userId, users.GetLoggedInUser().CurrentUser);

        // An unknown ID fails with a message instead of throwing.
        SilverActionResult missing = await users.GetSilverUser(Guid.NewGuid());
        Assert.Equal(SilverActionsResults.Failed, missing.Result);
        Assert.Equal("User not found!", missing.MainMessage);
    }

    [Fact]
    public async Task AUserIsCreatedForAPersonOfTheSolutionAndCanLogIn()
    {
        using IServiceScope scope = await LogIn("admin", "admin");
        IUserService users = Users(scope);
        // The solution users come back with keys 1 to 4 in that order.
        Assert.Equal(["1", "2", "3", "4"], (await users.GetSolutionUsers("Demo")).Select(u => u.Entity.KeyProperty.ValueToString));
        using IServiceScope anonymous = SampleApplication.CreateScope();
        // Listing works without a log-in too.
        Assert.Equal(4, (await Users(anonymous).GetSolutionUsers("Demo")).Count);
        // The count before the call is the index of the mail it sends.
        int sent = SampleApplication.Mail.Messages.Count;
        string userId = await users.CreateSilverUser("4", "E", "piet", "secret", "piet@demo.local", true, "http://localhost", false);
        Assert.Empty(users.Errors);
        // The mail names the account with the solution prefix.
        Assert.Contains("Your account Demo\\piet was created", Body(SampleApplication.Mail.Messages[sent]));
        SilverBusinessEntity person = await scope.ServiceProvider.GetRequiredService<IControllerService>().GetSbeAsync("Person", "4");
        // The person's USERID field now holds the new user's ID.
        Assert.Equal(userId, person.Data.Property("USERID").ValueToString);
        // The user name is taken: the person is linked to that user.
        Assert.Equal(userId, await users.CreateSilverUser("4", "E", "piet", "secret", "piet@demo.local", false, "http://localhost", false));

        using IServiceScope piet = await LogIn("piet", "secret");
        // The user created this way logs in as an external user.
        Assert.Equal(UserType.ExternalUser, Users(piet).GetCurretUserType());
        await users.CreateSilverUser("4", "E", "", "secret", "piet@demo.local", false, "http://localhost", false);
        // An empty user name is refused with a single error.
        Assert.Equal("Mandatory: Username", Assert.Single(users.Errors).Message);
    }

    [Fact]
    public async Task APasswordIsResetThroughTheMailedLink()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        IUserService users = Users(scope);
        // The count before the request is the index of the reset mail.
        int sent = SampleApplication.Mail.Messages.Count;
        Assert.Equal(SilverActionsResults.Success, (await users.RequestResetPassword("eva@demo.local", "127.0.0.1")).Result);
        SmtpSink.ReceivedMail mail = SampleApplication.Mail.Messages[sent];
        Assert.Equal("eva@demo.local", Assert.Single(mail.To));
        // The link holds two 36-character IDs; the first is the user's ID, as GetSilverUser below
        // shows, and the second is a further key the link must match.
        Match link = Regex.Match(Body(mail), @"resetpassword/([0-9a-f-]{36})/([0-9a-f-]{36})");
        Assert.True(users.ValidateResetPasswordLink(link.Groups[1].Value, link.Groups[2].Value, "127.0.0.1", "test"));
        // Changing either part of the link makes it invalid.
        Assert.False(users.ValidateResetPasswordLink(Guid.NewGuid().ToString(), link.Groups[2].Value, "127.0.0.1", "test"));
        Assert.False(users.ValidateResetPasswordLink(link.Groups[1].Value, Guid.NewGuid().ToString(), "127.0.0.1", "test"));

        Assert.Equal(SilverActionsResults.Success, (await users.ResetPassword(link.Groups[1].Value, "changed")).Result);
        // Stored salted and slow, not as the plain SHA-256 of the password.
        SilverBusinessEntity eva = (SilverBusinessEntity)(await users.GetSilverUser(Guid.Parse(link.Groups[1].Value))).ResultObject;
        Assert.NotEqual(SecurityUtils.HashCode("changed"), eva.Data.Property("PASSWORD").ValueToString);
        // The old password no longer works and the new one does.
        await users.Login(new LoginViewModel { UserName = "eva", Password = "welcome" }, "http", "127.0.0.1");
        Assert.NotEmpty(users.Errors);
        await users.Login(new LoginViewModel { UserName = "eva", Password = "changed" }, "http", "127.0.0.1");
        Assert.Empty(users.Errors);
        // Puts the original password back, since other tests log this user in with it.
        await users.ResetPassword(link.Groups[1].Value, "welcome");
    }

    [Fact]
    public async Task AResetIsRefusedForAnUnknownUserAndFailsWhenTheMailFails()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        IUserService users = Users(scope);
        // An unknown user gets a failed result.
        Assert.Equal(SilverActionsResults.Failed, (await users.RequestResetPassword("Demo\\nobody", "127.0.0.1")).Result);

        int sent = SampleApplication.Mail.Messages.Count;
        // The sink refuses the next delivery, which turns this reset request into a failed result.
        SampleApplication.Mail.FailNextDelivery = true;
        SilverActionResult result = await users.RequestResetPassword("Demo\\jan", "127.0.0.1");
        Assert.Equal(SilverActionsResults.Failed, result.Result);
        Assert.StartsWith("The mail could not be sent", Assert.Single(result.Errors).Message);

        // FailNextDelivery covers one delivery only, so the repeated request gets its mail
        // through.
        await users.RequestResetPassword("Demo\\jan", "127.0.0.1");
        Assert.Contains("Hello Demo\\jan, choose a new password here: http://localhost/resetpassword/", Body(SampleApplication.Mail.Messages[sent]));
    }
}
