using System.Security.Claims;
using Silver.BusinessEntities;
using Silver.Core;

namespace Silver.BusinessControllers;

// The session of a logged-in user: the user, the solution worked in, the credentials (the user's row in the
// central store), the claims, impersonation state and the notifications waiting for the next page.
public class SilverUserSession
{
    public string CurrentSolution { get; set; }

    public Guid CurrentUser { get; set; }

    public string CurrentUserControllerID { get; set; }

    public string CurrentUserName { get; set; }

    public string CurrentLanguageCode { get; set; } = "";

    public Guid LoggedInUserID { get; set; }

    public bool IsAnonymous { get; set; }

    public BusinessEntityProperties CurrentUserCredentials { get; set; } = new();

    // The credentials of each central user that shares the logged-in user's e-mail, by user id.
    public Dictionary<Guid, BusinessEntityProperties> UserCredentialsDictionary { get; set; } = new();

    // Set while impersonating: the identity of the user who logged in.
    public string OriginalUserControllerID { get; set; } = "";

    public Guid OriginalUserTypeID { get; set; }

    public Guid OriginalUserID { get; set; }

    public List<Claim> UserClaims { get; set; } = new();

    public List<INotification> Notifications { get; set; } = new();

    // I (internal), E (external) or C (client); empty when the credentials do not say.
    public string GetUserAccessControllerType()
    {
        return CurrentUserCredentials
            .Find(p => p.Mapping?.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_ACCESSCONTROLLERTYPE)
            ?.ValueToString ?? "";
    }

    // The business controller that holds the solution's users; UserController when the credentials name none.
    public string GetUserControllerName()
    {
        var controller = CurrentUserCredentials.Find(p => p.BaseMappingBaseEntityPropertyName == "BusinessController");
        return string.IsNullOrEmpty(controller?.ValueToString) ? "UserController" : controller.ValueToString;
    }

    // The properties that $$Security:…$$ placeholders read.
    public BusinessEntityProperties GetSecurityProperties() => CurrentUserCredentials;

    public SilverUserSessionProxy GetUserSessionProxy() => new(this);

    // True when one of the user's role claims is this role.
    public bool IsUserInOneRole(string roleTypeId) =>
        UserClaims.Any(c => c.Type == ClaimTypes.Role && string.Equals(c.Value, roleTypeId, StringComparison.OrdinalIgnoreCase));

    // Makes the central user with this id (one of UserCredentialsDictionary) the current one, in that user's solution.
    public void SetCurrentSolutionByUserID(Guid userId)
    {
        if (UserCredentialsDictionary.TryGetValue(userId, out BusinessEntityProperties credentials))
        {
            CurrentUser = userId;
            CurrentUserCredentials = credentials;
            CurrentSolution = credentials.Find(p => p.Name == AccessControllerFacadeConstants.COLUMNNAME_USERS_SOLUTIONNAME)?.ValueToString;
            CurrentUserControllerID = credentials.Find(p => p.Name == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERCONTROLLERID)?.ValueToString;
        }
    }

    // Kept for the next page to show.
    public void SetNotification(INotification notification) => Notifications.Add(notification);
}
