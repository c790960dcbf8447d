namespace Silver.BusinessControllers;

// The controllers of the central store (users, access controllers, solutions), acting through a facade.
public class SilverCentralControllerFactory
{
    public SilverCentralControllerFactory(AccessControllerNewFacade accessControllerFacade)
    {
        AccessControllerFacade = accessControllerFacade;
    }

    public AccessControllerNewFacade AccessControllerFacade { get; }

    public SilverUserController SilverUserController => new(AccessControllerFacade);

    public SilverAccessControllerController SilverAccessControllerController => new(AccessControllerFacade);

    public SilverSolutionController SilverSolutionController => new(AccessControllerFacade);
}
