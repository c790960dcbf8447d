using Silver.BusinessEntities;

namespace Silver.BusinessControllers;

// What a value evaluator may read of a user session.
public class SilverUserSessionProxy
{
    public SilverUserSessionProxy()
    {
    }

    public SilverUserSessionProxy(SilverUserSession session)
    {
        CurrentSolution = session.CurrentSolution;
        SecurityProperties = session.GetSecurityProperties();
    }

    public string CurrentSolution { get; set; }

    public List<BusinessEntityProperty> SecurityProperties { get; set; } = new();
}
