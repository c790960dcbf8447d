/*
 * Builds an AccessControllerNewFacade from the application-wide access controller cache,
 * application document and application path, and adds the user session only when one is given.
 */
using Silver.Application;
using Silver.BusinessControllers;

namespace Silver.Services;

public class AccessControllerNewFacadeFactory : IAccessControllerNewFacadeFactory
{
    public AccessControllerNewFacadeFactory()
    {
    }

    /// <inheritdoc />
    public AccessControllerNewFacade GetAccessControllerNewFacade(SilverUserSession userSession)
    {
        // A null session selects the constructor without a session argument; otherwise the same
        // three application values are passed, followed by the session.
        return userSession == null ? 
            new AccessControllerNewFacade(SilverApplication.Instance.AccessControllerCache, 
                SilverApplication.Instance.Configuration.ApplicationDocument,
                SilverApplication.Instance.Configuration.ApplicationPath) :
            new AccessControllerNewFacade(SilverApplication.Instance.AccessControllerCache, 
                SilverApplication.Instance.Configuration.ApplicationDocument, 
                SilverApplication.Instance.Configuration.ApplicationPath, userSession) ;
    }
}
