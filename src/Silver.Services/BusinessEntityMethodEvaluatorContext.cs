/*
 * Wraps one business entity as a method evaluation context, named exactly after its configuration
 * and typed ThisEntity, so methods receive the entity itself.
 */
using Silver.BusinessEntities;
using Silver.Models.Actions;

namespace Silver.Services;

public class BusinessEntityMethodEvaluatorContext : IMethodEvaluationContext
{
    private readonly IBusinessEntity _entity;

    public BusinessEntityMethodEvaluatorContext(IBusinessEntity entity)
    {
        _entity = entity;
    }

    public string ConfigurationName => _entity.Configuration.Name;

    public ActionVariableTypes VariableType => ActionVariableTypes.ThisEntity;

    public object GetValue() => _entity;
}
