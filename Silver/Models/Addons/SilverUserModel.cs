using Silver.BusinessEntities;

namespace Silver.Models.Addons;

// A user of a solution: the row of the solution's user controller, merged with its central user.
public class SilverUserModel
{
    public SilverUserModel()
    {
    }

    public SilverUserModel(IBusinessEntity entity)
    {
        Entity = entity;
    }

    public IBusinessEntity Entity { get; set; }
}
