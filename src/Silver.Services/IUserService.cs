using System.Security.Claims;
using System.Security.Principal;
using Silver.BusinessControllers;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Addons;
using Silver.Models.ViewModels;

namespace Silver.Services;

/// <summary>
/// User sessions, login, tokens, impersonation, notifications and SilverUser management.
/// </summary>
public interface IUserService
{
    /// <summary>
    /// Publicly settable despite the underscore name, so any consumer can replace the session of
    /// the logged-in user.
    /// </summary>
    SilverUserSession? _loggedInUser { get; set; }
    /// <summary>
    /// Publicly settable, like _loggedInUser, for the partner session.
    /// </summary>
    SilverPartnerSession? _partnerSession { get; set; }
    /// <summary>
    /// Settable, so a holder can replace the whole Errors instance.
    /// </summary>
    Errors Errors { get; set; }

    /// <summary>
    /// Read-only view of whether a partner session is present.
    /// </summary>
    bool PartnerSessionExists { get; }
    /// <summary>
    /// Id of the current user, as a string.
    /// </summary>
    string UserId { get; }
    /// <summary>
    /// Interface members are already public, so the public modifier changes nothing. Handlers
    /// receive an INotification.
    /// </summary>
    public event EventHandler<INotification>? OnNotification;
    /// <summary>
    /// A parameterless event, as opposed to the INotification payload of OnNotification.
    /// </summary>
    public event Action? RefreshRequested;


    /// <summary>
    /// Checks if the user has the permision to impersonate the current SilverUser
    /// </summary>
    /// <param name="userControllerID"></param>
    /// <returns></returns>
    bool AllowImpersonation(string userControllerID);

    /// <summary>
    /// Authenticates a user by the provided email.
    /// </summary>
    /// <param name="email">The email of the user to authenticate.</param>
    /// <param name="scheme">The authentication scheme to use (optional).</param>
    /// <param name="remoteIp">The remote IP address of the user.</param>
    /// <returns>A SilverUserSession object representing the authenticated user session.</returns>
    Task<SilverUserSession?> AuthenticateByEmail(string email, string scheme, string remoteIp);

    /// <summary>
    /// Authenticates a user by their email and solution name.
    /// </summary>
    /// <param name="email">The email of the user.</param>
    /// <param name="solutionName">The name of the solution to filter users.</param>
    /// <param name="scheme">The authentication scheme.</param>
    /// <param name="remoteIp">The remote IP address of the user.</param>
    /// <returns>A SilverUserSession object representing the authenticated user.</returns>
    Task<SilverUserSession?> AuthenticateByEmail(string email, string solutionName, string scheme, string remoteIp);

    /// <summary>
    /// Authenticates a user based on the provided login credentials.
    /// </summary>
    /// <param name="login">The login credentials of the user.</param>
    /// <param name="scheme">The authentication scheme.</param>
    /// <param name="remoteIp">The remote IP address of the user.</param>
    /// <returns>The authenticated user session.</returns>
    Task<SilverUserSession?> AuthenticateUser(LoginViewModel login, string scheme, string remoteIp);

    /// <summary>
    /// Authenticates a user by their silver user ID.
    /// </summary>
    /// <param name="silverUserId">The silver user ID.</param>
    /// <param name="scheme">The authentication scheme.</param>
    /// <param name="remoteIp">The remote IP address.</param>
    /// <returns>A SilverUserSession object representing the authenticated user.</returns>
    Task<SilverUserSession?> AuthenticateUserBySilverUserId(string silverUserId, string scheme, string remoteIp);

    /// <summary>
    /// This method checks if the authenticated user is impersonating, if so this method logs that current user out (reloads the page).
    /// </summary>
    void ExistImpersonation();

    /// <summary>
    /// This function is used to generate a token string for a logged in user or a new partner token.
    /// </summary>
    /// <returns>A string that represents a jwt token.</returns>
    string GenerateToken();

    /// <summary>
    /// Generates a new token for the specified user.
    /// </summary>
    /// <param name="userID">The ID of the user.</param>
    /// <param name="isPartner">Indicates whether the user is a partner.</param>
    /// <param name="userClaims">List of user claims.</param>
    /// <returns>A string representation of the generated token.</returns>
    string GenerateToken(string userID, bool isPartner, List<Claim>? userClaims = null);

    /// <summary>
    /// Determines the type of the current user.
    /// </summary>
    /// <returns>
    /// What generic UserType is the useragent
    /// </returns>
    UserType GetCurretUserType();

    /// <summary>
    /// Retrieves the partner associated with the specified token.
    /// </summary>
    /// <param name="token">The token used to identify the solution.</param>
    /// <returns>The SilverPartnerSession object representing the partner associated with the solution.</returns>
    SilverPartnerSession GetLoggedInPartner(string? token = null);

    /// <summary>
    /// Retrieves the logged-in user based on the provided authentication token or impersonation cookie.
    /// </summary>
    /// <param name="token">The authentication token.</param>
    /// <returns>The logged-in user session.</returns>
    SilverUserSession GetLoggedInUser(string? token = null);

    /// <summary>
    /// Gets the users of a specific SilverSolution, returns the SilverUserModel (user and controllerUser model merged)
    /// </summary>
    /// <param name="solution">The solution.</param>
    /// <returns>A list of SilverUserModel representing the users of the solution.</returns>
    Task<List<SilverUserModel>> GetSolutionUsers(SilverSolution solution);

    /// <summary>
    /// Gets the users of a specific SilverSolution, returns the SilverUserModel (user and controllerUser model merged)
    /// </summary>
    /// <param name="solutionName">he name of the solution.</param>
    /// <returns>A list of SilverUserModel representing the users of the solution.</returns>
    Task<List<SilverUserModel>> GetSolutionUsers(string solutionName);

    /// <summary>
    /// Gets a list of user roles.
    /// </summary>
    /// <returns>A list of user roles if successful, otherwise null.</returns>
    SilverBusinessEntityList GetUserRoles();

    /// <summary>
    /// Impersonates a user by their user controller ID.
    /// </summary>
    /// <param name="userControllerID">The ID of the user controller to impersonate.</param>
    void ImpersonateUser(string userControllerID);

    /// <summary>
    /// Handles the login operation for a user.
    /// </summary>
    /// <param name="login">The login view model containing the user's credentials.</param>
    /// <param name="scheme">The authentication scheme.</param>
    /// <param name="remoteIp">The remote IP address of the user.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    Task Login(LoginViewModel login, string scheme, string remoteIp);

    /// <summary>
    /// Handles the login operation for a Silver partner.
    /// </summary>
    /// <param name="login">The login view model containing the partner's credentials.</param>
    /// <param name="remoteIp">The remote IP address of the user.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    Task LoginAsPartner(LoginViewModel login, string remoteIp);

    /// <summary>
    ///     Logs the currently logged in user out.
    /// </summary>
    Task Logout();

    /// <summary>
    /// Registers a new Silver user with the specified parameters.
    /// </summary>
    /// <param name="userName">The username of the new user.</param>
    /// <param name="hashedPassword">The hashed password of the new user.</param>
    /// <param name="email">The email of the new user.</param>
    /// <param name="accessControllerID">The ID of the access controller for the new user.</param>
    /// <param name="defaultLanguageCode">The default language code for the new user</param>
    /// <param name="defaultUserTypeID">The default user type ID for the new user (optional, defaults to null).</param>
    /// <param name="defaultUserGroupID">The default user group ID for the new user (optional, defaults to null).</param>
    /// <param name="defaultUserLevelID">The default user level ID for the new user (optional, defaults to null).</param>
    /// <param name="expirationDate">The expiration date for the new user (optional, defaults to null).</param>
    /// <param name="userControllerID">The ID of the user controller for the new user.</param>
    /// <returns>True if the user registration is successful; otherwise, false.</returns>
    bool RegisterNewSilverUser(Guid userId, string solutionName, string userName, string hashedPassword, string email, Guid accessControllerID, string defaultLanguageCode, Guid? defaultUserTypeID, Guid? defaultUserGroupID,
        Guid? defaultUserLevelID, DateTime? expirationDate, string userControllerID);

    /// <summary>
    /// Registers a new silver user with the specified user details.
    /// </summary>
    /// <param name="newUser">The new user details.</param>
    /// <returns>True if the user is successfully registered; otherwise, false.</returns>
    bool RegisterNewSilverUser(NewSilverUserViewModel newUser);

    /// <summary>
    /// Sends silverUser a Reset Link thru email or Notification.
    /// </summary>
    /// <returns>true if email or silveruser could be found otherwise false.</returns>
    Task<SilverActionResult> RequestResetPassword(string userNameOrEmail, string remoteIp);

    /// <summary>
    /// Resets the user password
    /// </summary>
    /// <param name="userId">User Id</param>
    /// <param name="password">Password can either be cleartext or hashed depending on configuration</param>
    /// <returns>SilverActionResult if succeded or not and list of messages</returns>
    Task<SilverActionResult> ResetPassword(string userId, string password);

    /// <summary>
    /// Sets the notification to be displayed in the next page using the tempdata
    /// </summary>
    /// <param name="notification"></param>
    void SetNotification(INotification notification);

    /// <summary>
    /// Create a sucess notification with a sucess message and icon to display in the notification bar
    /// </summary>
    /// <param name="message">Message to write in the notification</param>
    /// <param name="title">Title to show in the notfication Header/label</param>
    void SetSucessNotification(string message, string? title = null);

    /// <summary>
    /// Create a failed notification with a failed message and icon to display in the notification bar
    /// </summary>
    /// <param name="message">Message to write in the notification</param>
    /// <param name="title">Title to show in the notfication Header/label</param>
    void SetFailedNotification(string message, string? title = null);

    /// <summary>
    /// Create a warning notification with a warning message and icon to display in the notification bar
    /// </summary>
    /// <param name="message">Message to write in the notification</param>
    /// <param name="title">Title to show in the notfication Header/label</param>
    void SetWarningNotification(string message, string? title = null);

    /// <summary>
    /// Checks if the silveruser has the HKROLE boolean checked on.
    /// </summary>
    /// <param name="role">the role to check</param>
    bool UserInRole(string role);

    /// <summary>
    /// Validates the current user using the provided token stored in the session, cookies or header codes, also renews the token.
    /// </summary>
    /// <param name="token">The token to be validated.</param>
    /// <returns>
    ///     <c>true</c> if the token is valid and the current user is validated; otherwise, <c>false</c>.
    /// </returns>
    bool ValidateCurrentToken(string token);

    /// <summary>
    /// Validates the reset password link by checking the provided parameters against the database.
    /// </summary>
    /// <param name="userIdString">The user ID string.</param>
    /// <param name="guidString">The GUID string.</param>
    /// <param name="remoteIpAddress">The remote IP address.</param>
    /// <param name="userAgent">The user agent.</param>
    /// <returns>True if the reset password link is valid, false otherwise.</returns>
    bool ValidateResetPasswordLink(string userIdString, string guidString, string remoteIpAddress, string userAgent);

    /// <summary>
    /// Gets the default authentication controller name, if nothing found return UserController
    /// </summary>
    /// <returns>Entity name for authentication</returns>
    string GetAuthenticationControllerName();


    #region UserController
    /// <summary>
    /// Gets the SilverBusinessEntity of the User configured in this Solution
    /// </summary>
    /// <returns>The SilverBusinessEntity with the configured properties of the User. UserController if none determined</returns>
    Task<SilverBusinessEntity> GetUserControllerEntity();

    /// <summary>
    /// This method links the silveruserId and the controller userId together.
    /// </summary>
    /// <param name="silverUserID">The ID of the silver user to link.</param>
    /// <param name="userId">The ID of the user to link.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task LinkUserToSilverCentral(Guid silverUserID, string userId);
    #endregion

    #region SilverUser

    /// <summary>
    /// Creates a new SilverUser with the given credentials and user controller ID.
    /// </summary>
    /// <param name="userControllerID">The ID of the user controller.</param>
    /// <param name="accessControllerType">The type of the access controller (Group, Level or Type).</param>
    /// <param name="userName">The username of the SilverUser.</param>
    /// <param name="password">The password of the SilverUser.</param>
    /// <param name="email">The email of the SilverUser.</param>
    /// <param name="sendEmail">Whether to send an email to the user.</param>
    /// <param name="baseUrl">Optional base URL. If not set use the default solution url.</param>
    /// <param name="blocked">Indicates whether the SilverUser is blocked.</param>
    /// <returns>The ID of the newly created SilverUser.</returns>
    Task<string?> CreateSilverUser(string userControllerID, string accessControllerType, string userName, string password, string email, bool sendEmail, string? baseUrl, bool blocked);

    /// <summary>
    /// Checks if a SilverUser is blocked.
    /// </summary>
    /// <param name="silverUserId">The ID of the silver user.</param>
    /// <returns>The result of the operation.</returns>
    Task<SilverActionResult> IsSilverUserBlocked(Guid silverUserId);

    /// <summary>
    /// Blocks the Silver user with the specified ID.
    /// </summary>
    /// <param name="silverUserId">The ID of the Silver user to block.</param>
    /// <returns>The result of the action.</returns>
    Task<SilverActionResult> BlockSilverUser(Guid silverUserId);

    /// <summary>
    /// Unblocks the Silver user with the specified ID.
    /// </summary>
    /// <param name="silverUserId">The ID of the Silver user to unblock.</param>
    /// <returns>The result of the action.</returns>
    Task<SilverActionResult> UnBlockSilverUser(Guid silverUserId);

    /// <summary>
    /// Gets the Silver user with the specified ID.
    /// </summary>
    /// <param name="silverUserId">The ID of the Silver user.</param>
    /// <returns>The Silver user.</returns>
    Task<SilverActionResult> GetSilverUser(Guid silverUserId);

    /// <summary>
    /// Updates a silver user.
    /// </summary>
    /// <param name="user">The silver user entity to update.</param>
    /// <returns>A silver action result indicating the success or failure of the update operation.</returns>
    Task<SilverActionResult> UpdateSilverUser(SilverBusinessEntity user);

    #endregion

    /// <summary>
    /// Gets a list with the users claims
    /// </summary>
    /// <param name="token">The token to check for lcaims in</param>
    /// <returns></returns>
    IEnumerable<Claim> GetTokensClaims(string token);

}
