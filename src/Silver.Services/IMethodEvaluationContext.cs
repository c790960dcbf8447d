/*
 * Exposes a named configuration's variable type and its value.
 */
using Silver.Models.Actions;

namespace Silver.Services;

public interface IMethodEvaluationContext
{
    string ConfigurationName { get; }
    ActionVariableTypes VariableType { get; }
    object GetValue();
}
