using Silver.BusinessControllers;

namespace Silver.Services;

/// <summary>
/// Hands out an access controller facade bound to the given user session.
/// </summary>
public interface IAccessControllerNewFacadeFactory
{
    /// <summary>
    /// Gets access controller facade for provided user session
    /// </summary>
    /// <param name="userSession">Current user session.</param>
    /// <returns>Access controller facade.</returns>
    AccessControllerNewFacade GetAccessControllerNewFacade(SilverUserSession userSession);
}
