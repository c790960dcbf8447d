using System.Xml;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;

namespace Silver.BusinessControllers;

// The access controller: checks credentials against the central user store and builds user and partner sessions,
// resets passwords, reads users and roles. The store itself is not part of this project yet.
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

    public SilverUserSession GetUserCredentials(string userName, string passwordHash, string remoteIp, string userAgent,
        string baseUrl) => throw new NotImplementedException();

    public SilverUserSession GetUserCredentialsByUserID(Guid userId, Guid resetGuid, string remoteIp, string userAgent,
        string baseUrl) => throw new NotImplementedException();

    public SilverUserSession GetUserCredentialsByEmail(string email, Guid resetGuid, string remoteIp, string userAgent,
        string baseUrl) => throw new NotImplementedException();

    public SilverPartnerSession GetPartnerCredentials(string userName, string passwordHash, string remoteIp,
        string userAgent) => throw new NotImplementedException();

    public SilverPartnerSession GetPartnerCredentialsByUserLog(Guid partnerId, Guid logId, string remoteIp,
        string userAgent, string baseUrl) => throw new NotImplementedException();

    public bool Authenticate(SilverUserSession userSession, bool renew) => throw new NotImplementedException();

    public bool Authenticate(SilverPartnerSession partnerSession, bool renew) => throw new NotImplementedException();

    // Loads the user's row of the solution's user controller into the session.
    public void SetUserControllerData(SilverUserSession userSession, ControllerCache controllerCache,
        TranslationsCache translationsCache, XmlDocument configurationFile,
        SilverSolutionConfiguration solutionConfiguration) => throw new NotImplementedException();

    public SilverBusinessEntityList GetUserRoles(Guid userId) => throw new NotImplementedException();

    public SilverBusinessEntityList GetSilverUserByUserControllerID(string userControllerId) =>
        throw new NotImplementedException();

    public SilverBusinessEntityList GetSilverUsersByEmail(string email) => throw new NotImplementedException();

    public bool ResetUserPasswordByName(string userName, string solutionName, string remoteIp, out Guid userId,
        out string resetPasswordEmail, out string userLanguage, out string email, out string foundUserName) =>
        throw new NotImplementedException();

    public bool ResetUserPasswordByEmail(string email, string solutionName, string userName, string remoteIp,
        out Guid userId, out string resetPasswordEmail, out string userLanguage, out string foundEmail,
        out string foundUserName) => throw new NotImplementedException();

    public bool UpdateUserPassword(Guid userId, string passwordHash) => throw new NotImplementedException();
}
