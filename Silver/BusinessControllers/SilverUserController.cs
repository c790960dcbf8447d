using Silver.BusinessEntities;
using Silver.Core;

namespace Silver.BusinessControllers;

// The users of the central store.
public class SilverUserController
{
    public SilverUserController(AccessControllerNewFacade accessControllerFacade)
    {
        AccessControllerFacade = accessControllerFacade;
    }

    public AccessControllerNewFacade AccessControllerFacade { get; }

    public Errors Errors { get; set; } = new();

    public bool CreateEntity(Guid userId, string solutionName, string userName, string hashedPassword, string email,
        Guid accessControllerID, string defaultLanguageCode, Guid? defaultUserTypeID, Guid? defaultUserGroupID,
        Guid? defaultUserLevelID, DateTime? expirationDate, string userControllerID) =>
        throw new NotImplementedException();

    public bool CreateEntity(Guid userId, string solutionName, string userName, string password, string email,
        Guid accessControllerID, bool blocked) => throw new NotImplementedException();

    public bool LinkUserControllerID(Guid userId, string userControllerID) => throw new NotImplementedException();

    // Null when no user has this id.
    public SilverBusinessEntity RetrieveEntity(Guid userId) => throw new NotImplementedException();

    // Null when no user has this name.
    public SilverBusinessEntity SearchByUsername(string userName) => throw new NotImplementedException();

    public bool UpdateEntity(IBusinessEntity user) => throw new NotImplementedException();
}
