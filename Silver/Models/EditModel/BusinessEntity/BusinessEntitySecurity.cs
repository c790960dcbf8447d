using Silver.Models.Actions;

namespace Silver.Models.EditModel.BusinessEntity;

// Method actions that decide whether the user may create, read, update or delete the business entity.
public class BusinessEntitySecurity
{
    public MethodCallerAction CreateMethod { get; set; }

    public MethodCallerAction RetrieveMethod { get; set; }

    public MethodCallerAction UpdateMethod { get; set; }

    public MethodCallerAction DeleteMethod { get; set; }
}
