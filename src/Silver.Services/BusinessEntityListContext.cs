/*
 * Wraps a business entity list as a method evaluation context, named after its configuration plus
 * "List" (Order gives OrderList) and typed AutoThisEntity.
 */
using Silver.BusinessEntities;
using Silver.Models.Actions;

namespace Silver.Services;

public class BusinessEntityListContext : IMethodEvaluationContext
{
    private readonly SilverBusinessEntityList _sbel;

    public BusinessEntityListContext(SilverBusinessEntityList sbel)
    {
        _sbel = sbel;
    }

    public string ConfigurationName => _sbel.Configuration.Name + "List";

    public ActionVariableTypes VariableType => ActionVariableTypes.AutoThisEntity;

    public object GetValue() => _sbel;
}
