using Silver.BusinessEntities;
using Silver.Configuration;

namespace Silver.BusinessControllers;

// The configuration of a business controller (its <BusinessController> element).
public class BusinessControllerConfiguration
{
    public string Name { get; set; }

    public BusinessEntityListConfiguration MainListConfiguration { get; set; } = new();

    public List<BusinessSubController> SubControllers { get; set; } = new();

    // Set on a user controller: the controllers of the roles a user can have.
    public ControllerRoles Roles { get; set; }
}
