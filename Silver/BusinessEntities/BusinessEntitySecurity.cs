using Silver.Models.Actions;

namespace Silver.BusinessEntities;

// Who may create, retrieve, update and delete; "Method" means the matching method caller decides.
public class BusinessEntitySecurity
{
    public string Create { get; set; }

    public string Retrieve { get; set; }

    public string Update { get; set; }

    public string Delete { get; set; }

    public MethodCallerAction CreateMethod { get; set; }

    public MethodCallerAction RetrieveMethod { get; set; }

    public MethodCallerAction UpdateMethod { get; set; }

    public MethodCallerAction DeleteMethod { get; set; }
}
