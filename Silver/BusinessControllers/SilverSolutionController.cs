using Silver.BusinessEntities;
using Silver.Core;

namespace Silver.BusinessControllers;

// The solutions registered in the central store (with their template).
public class SilverSolutionController
{
    public SilverSolutionController(AccessControllerNewFacade accessControllerFacade)
    {
        AccessControllerFacade = accessControllerFacade;
    }

    public AccessControllerNewFacade AccessControllerFacade { get; }

    public Errors Errors { get; set; } = new();

    // Null when no solution has this name.
    public SilverBusinessEntity SearchEntity(string solutionName) =>
        CentralStore.QueryOne(AccessControllerFacade.ApplicationDocument, "Solutions", "SOLUTIONID",
            "SELECT * FROM SOLUTIONS WHERE UPPER(NAME) = UPPER(?)", solutionName);
}
