/*
 * Looks up users and partners in the central store through CentralStore, turns a found row into a
 * session, and reports why a request failed through the shared Errors list. Each public entry
 * point except SetUserControllerData clears Errors first. The private helpers then append a
 * message for each failed check, so a caller reads Errors after a null or false result. MayLogIn
 * decides from Errors.Count, so a message left over from an earlier call would refuse a valid
 * user. The login, user-id, e-mail, Authenticate and reset paths all pass through MayLogIn, so a
 * blocked or expired user gets no session and no reset.
 */
using System.Xml;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Security;
using C = Silver.BusinessControllers.AccessControllerFacadeConstants;

namespace Silver.BusinessControllers;

// The access controller: checks credentials against the central user store and builds user and partner sessions,
// resets passwords, reads users and roles (see CentralStore).
public class AccessControllerNewFacade
{
    public AccessControllerNewFacade(AccessControllerCache cache, XmlDocument applicationDocument, string applicationPath)
    {
        Cache = cache;
        ApplicationDocument = applicationDocument;
        ApplicationPath = applicationPath;
    }

    public AccessControllerNewFacade(AccessControllerCache cache, XmlDocument applicationDocument, string applicationPath,
        SilverUserSession userSession)
        : this(cache, applicationDocument, applicationPath)
    {
        UserSession = userSession;
    }

    public AccessControllerCache Cache { get; }

    public XmlDocument ApplicationDocument { get; }

    public string ApplicationPath { get; }

    // The session the facade acts for; null for an anonymous facade.
    public SilverUserSession UserSession { get; }

    public Errors Errors { get; set; } = new();

    // The result of the last lookup call.
    public SilverActionResult ActionResult { get; set; }

    /// <summary>
    /// The user name is matched case-insensitively by UPPER on both sides. An unknown name and a
    /// wrong password add the same message, so the caller cannot tell them apart. A correct
    /// password still yields null from CreateSession when the user is blocked or expired.
    /// </summary>
    public SilverUserSession GetUserCredentials(string userName, string password, string remoteIp, string userAgent,
        string baseUrl)
    {
        Errors.Clear();
        SilverBusinessEntity user = CentralStore.QueryOne(ApplicationDocument, "SilverUser", C.COLUMNNAME_USERS_USERID,
            CentralStore.UserSelect + "WHERE UPPER(U.USERNAME) = UPPER(?)", userName);
        if (user == null || !SecurityUtils.VerifyPassword(password, user.Data.Property("PASSWORD").ValueToString))
        {
            Errors.Add(new Error("Username or password is wrong!"));
            return null;
        }

        return CreateSession(user);
    }

    // resetGuid: the id of the request (a reset link's, or a new session's); the user must still be allowed in.
    public SilverUserSession GetUserCredentialsByUserID(Guid userId, Guid resetGuid, string remoteIp, string userAgent,
        string baseUrl)
    {
        Errors.Clear();
        // When no row matches, FindUser adds "User not found!" and CreateSession returns null for
        // the null user.
        return CreateSession(FindUser("U.USERID = ?", userId));
    }

    public SilverUserSession GetUserCredentialsByEmail(string email, Guid resetGuid, string remoteIp, string userAgent,
        string baseUrl)
    {
        Errors.Clear();
        return CreateSession(FindUser("UPPER(U.EMAIL) = UPPER(?)", email));
    }

    public SilverPartnerSession GetPartnerCredentials(string userName, string password, string remoteIp,
        string userAgent)
    {
        Errors.Clear();
        // Partners are checked only for the BLOCKED column in CreatePartnerSession, not for an
        // expiration date.
        SilverBusinessEntity partner = CentralStore.QueryOne(ApplicationDocument, "Partners", "PARTNERID",
            "SELECT * FROM PARTNERS WHERE UPPER(USERNAME) = UPPER(?)", userName);
        if (partner == null || !SecurityUtils.VerifyPassword(password, partner.Data.Property("PASSWORD").ValueToString))
        {
            Errors.Add(new Error("Username or password is wrong!"));
            return null;
        }

        return CreatePartnerSession(partner);
    }

    public SilverPartnerSession GetPartnerCredentialsByUserLog(Guid partnerId, Guid logId, string remoteIp,
        string userAgent, string baseUrl)
    {
        Errors.Clear();
        // Only partnerId selects the row. No row adds "Partner not found!" and returns null.
        return CreatePartnerSession(CentralStore.QueryOne(ApplicationDocument, "Partners", "PARTNERID",
            "SELECT * FROM PARTNERS WHERE PARTNERID = ?", partnerId));
    }

    // True while the session's user still exists and may log in.
    public bool Authenticate(SilverUserSession userSession, bool renew)
    {
        Errors.Clear();
        // Uses LoggedInUserID rather than CurrentUser; CreateSession sets both to the same id.
        SilverBusinessEntity user = FindUser("U.USERID = ?", userSession.LoggedInUserID);
        return user != null && MayLogIn(user.Data);
    }

    /// <summary>
    /// True when a partner row with CurrentPartner exists and is not blocked.
    /// </summary>
    public bool Authenticate(SilverPartnerSession partnerSession, bool renew) =>
        GetPartnerCredentialsByUserLog(partnerSession.CurrentPartner, Guid.Empty, "", "", "") != null;

    // Loads the user's row of the solution's user controller into the session, when the solution has that controller.
    public void SetUserControllerData(SilverUserSession userSession, ControllerCache controllerCache,
        TranslationsCache translationsCache, XmlDocument configurationFile,
        SilverSolutionConfiguration solutionConfiguration)
    {
        string controllerName = userSession.GetUserControllerName();
        // A null configurationFile or missing element makes the chain yield null, which the ==
        // true comparison turns into false.
        bool configured = configurationFile?.DocumentElement?.SelectNodes("BusinessControllers/BusinessController")?
            .OfType<XmlElement>().Any(x => x.GetAttribute("name") == controllerName) == true;
        // Returns without touching the credentials unless the controller is listed in this
        // configuration file and the session carries a user controller id.
        if (!configured || string.IsNullOrEmpty(userSession.CurrentUserControllerID))
        {
            return;
        }

        SilverBusinessEntity userEntity = SilverApplication.CreateBusinessController(controllerName, userSession)
            .MainBusinessEntity.MakeSearchEntity();
        userEntity.Fetch(userSession.CurrentUserControllerID);
        if (!userEntity.NotFound)
        {
            // Adds only the controller properties whose names, compared case-insensitively, are
            // not already present, so central-store columns win. For example, a USERNAME from the
            // controller is dropped because the users row already supplied USERNAME.
            userSession.CurrentUserCredentials.AddRange(userEntity.Data.Properties
                .Where(p => userSession.CurrentUserCredentials.All(c => !string.Equals(c.Name, p.Name, StringComparison.OrdinalIgnoreCase))));
        }
    }

    // The roles (ROLES rows: ROLEID, Code, NAME, ROLEGROUP) the user has.
    public SilverBusinessEntityList GetUserRoles(Guid userId) =>
        CentralStore.Query(ApplicationDocument, "Roles", "ROLEID",
            "SELECT R.* FROM ROLES R JOIN USERROLES UR ON UR.ROLEID = R.ROLEID WHERE UR.USERID = ? ORDER BY R.Code", userId);

    /// <summary>
    /// The match is case-insensitive and can return several rows.
    /// </summary>
    public SilverBusinessEntityList GetSilverUserByUserControllerID(string userControllerId) =>
        CentralStore.Query(ApplicationDocument, "SilverUser", C.COLUMNNAME_USERS_USERID,
            CentralStore.UserSelect + "WHERE UPPER(U.USERCONTROLLERID) = UPPER(?)", userControllerId);

    /// <summary>
    /// One address can belong to several users, for example to users of different solutions. This
    /// list is used both for the reset check and for a session's UserCredentialsDictionary.
    /// </summary>
    public SilverBusinessEntityList GetSilverUsersByEmail(string email) =>
        CentralStore.Query(ApplicationDocument, "SilverUser", C.COLUMNNAME_USERS_USERID,
            CentralStore.UserSelect + "WHERE UPPER(U.EMAIL) = UPPER(?)", email);

    /// <summary>
    /// FindUser takes the first matching row. On failure, CanReset leaves the out values at
    /// Guid.Empty and empty strings.
    /// </summary>
    public bool ResetUserPasswordByName(string userName, string solutionName, string remoteIp, out Guid userId,
        out string resetPasswordEmail, out string userLanguage, out string email, out string foundUserName)
    {
        Errors.Clear();
        return CanReset(FindUser("UPPER(U.USERNAME) = UPPER(?)", userName), out userId, out resetPasswordEmail,
            out userLanguage, out email, out foundUserName);
    }

    // The e-mail address must name one user (of the solution, when one is given).
    public bool ResetUserPasswordByEmail(string email, string solutionName, string userName, string remoteIp,
        out Guid userId, out string resetPasswordEmail, out string userLanguage, out string foundEmail,
        out string foundUserName)
    {
        Errors.Clear();
        // The solution name is compared exactly, with case, and an empty solutionName keeps every
        // match. Example: one address used in solutions A and B gives one user for "A", while an
        // empty name gives two, which adds the message below.
        List<SilverBusinessEntity> users = GetSilverUsersByEmail(email)
            .Where(u => string.IsNullOrEmpty(solutionName) || u.Data.Property(C.COLUMNNAME_USERS_SOLUTIONNAME).ValueToString == solutionName)
            .ToList();
        if (users.Count > 1)
        {
            Errors.Add(new Error("More users have this e-mail address; reset the password by user name."));
            // Clearing the list makes CanReset receive null and return false. With zero matches
            // CanReset also returns false but adds no message.
            users.Clear();
        }

        return CanReset(users.FirstOrDefault(), out userId, out resetPasswordEmail, out userLanguage, out foundEmail,
            out foundUserName);
    }

    /// <summary>
    /// Stores passwordHash as given. The result is false when no row has this userId.
    /// </summary>
    public bool UpdateUserPassword(Guid userId, string passwordHash) =>
        CentralStore.Execute(ApplicationDocument, "UPDATE USERS SET PASSWORD = ? WHERE USERID = ?", passwordHash, userId) > 0;

    private SilverBusinessEntity FindUser(string where, object value)
    {
        // The where fragment is appended after UserSelect, which ends in a space, and value is
        // passed as the positional parameter.
        SilverBusinessEntity user = CentralStore.QueryOne(ApplicationDocument, "SilverUser", C.COLUMNNAME_USERS_USERID,
            CentralStore.UserSelect + "WHERE " + where, value);
        if (user == null)
        {
            Errors.Add(new Error("User not found!"));
        }

        return user;
    }

    // A blocked user, or one whose account has expired, may not log in.
    private bool MayLogIn(IBusinessEntity user)
    {
        // A null BLOCKED counts as 0, and any positive value blocks. Both checks always run, so a
        // blocked and expired user gets two messages.
        if (Convert.ToInt32(user.Property(C.COLUMNNAME_BASICUSER_BLOCKED).Value ?? 0) > 0)
        {
            Errors.Add(new Error("This user is blocked."));
        }

        // Compared with local DateTime.Now. A null or non-DateTime value means the account never
        // expires.
        if (user.Property(C.COLUMNNAME_USERS_EXPIRATIONDATE).Value is DateTime expiration && expiration < DateTime.Now)
        {
            Errors.Add(new Error($"This account expired on {expiration:d}."));
        }

        return Errors.Count == 0;
    }

    private SilverUserSession CreateSession(SilverBusinessEntity user)
    {
        if (user == null || !MayLogIn(user.Data))
        {
            return null;
        }

        // CurrentUser and LoggedInUserID start equal, so Authenticate can still find the logged-in
        // user if CurrentUser is changed later.
        Guid userId = (Guid)user.Data.Property(C.COLUMNNAME_USERS_USERID).Value;
        SilverUserSession session = new()
        {
            CurrentSolution = user.Data.Property(C.COLUMNNAME_USERS_SOLUTIONNAME).ValueToString,
            CurrentUser = userId,
            LoggedInUserID = userId,
            CurrentUserControllerID = user.Data.Property(C.COLUMNNAME_USERS_USERCONTROLLERID).ValueToString,
            CurrentUserName = user.Data.Property("USERNAME").ValueToString,
            CurrentLanguageCode = user.Data.Property("LANGUAGECODE").ValueToString,
            CurrentUserCredentials = user.Data.Properties
        };
        string email = user.Data.Property(C.COLUMNNAME_USERS_EMAIL).ValueToString;
        // Keyed by USERID, this dictionary holds every central-store user sharing this user's
        // e-mail address, this user included.
        session.UserCredentialsDictionary = GetSilverUsersByEmail(email)
            .ToDictionary(u => (Guid)u.Data.Property(C.COLUMNNAME_USERS_USERID).Value, u => u.Data.Properties);
        return session;
    }

    private SilverPartnerSession CreatePartnerSession(SilverBusinessEntity partner)
    {
        // Uses the same BLOCKED rule as MayLogIn, treating null as 0.
        if (partner == null || Convert.ToInt32(partner.Data.Property(C.COLUMNNAME_BASICUSER_BLOCKED).Value ?? 0) > 0)
        {
            Errors.Add(new Error(partner == null ? "Partner not found!" : "This partner is blocked."));
            return null;
        }

        // KeyProperty is the PARTNERID column, which CentralStore.Query marked as primary key.
        return new SilverPartnerSession { CurrentPartner = (Guid)partner.Data.KeyProperty.Value };
    }

    private bool CanReset(SilverBusinessEntity user, out Guid userId, out string resetPasswordEmail,
        out string userLanguage, out string email, out string userName)
    {
        // Out parameters must be assigned before any return, so failures hand back Guid.Empty and
        // empty strings rather than nulls.
        userId = Guid.Empty;
        resetPasswordEmail = userLanguage = email = userName = "";
        if (user == null || !MayLogIn(user.Data))
        {
            return false;
        }

        userId = (Guid)user.Data.Property(C.COLUMNNAME_USERS_USERID).Value;
        resetPasswordEmail = user.Data.Property("RESETPASSWORDEMAIL").ValueToString;
        userLanguage = user.Data.Property("LANGUAGECODE").ValueToString;
        email = user.Data.Property(C.COLUMNNAME_USERS_EMAIL).ValueToString;
        userName = user.Data.Property("USERNAME").ValueToString;
        return true;
    }
}
