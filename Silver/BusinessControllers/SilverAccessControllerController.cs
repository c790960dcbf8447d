using Silver.BusinessEntities;
using Silver.Core;

namespace Silver.BusinessControllers;

// The access controllers (user kinds I, E, C) of each solution in the central store.
public class SilverAccessControllerController
{
    public SilverAccessControllerController(AccessControllerNewFacade accessControllerFacade)
    {
        AccessControllerFacade = accessControllerFacade;
    }

    public AccessControllerNewFacade AccessControllerFacade { get; }

    public Errors Errors { get; set; } = new();

    // Null when the solution has no access controller of this type.
    public SilverBusinessEntity SearchEntity(string solutionName, string accessControllerType) =>
        CentralStore.QueryOne(AccessControllerFacade.ApplicationDocument, "AccessControllers", "ACCESSCONTROLLERID",
            "SELECT * FROM ACCESSCONTROLLERS WHERE UPPER(SOLUTIONNAME) = UPPER(?) AND ACCESSCONTROLLERTYPE = ?",
            solutionName, accessControllerType);
}
