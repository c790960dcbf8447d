using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;

namespace Silver.Services;

/// <summary>
/// Evaluates numeric expressions. MethodEvaluator checks that Result equals Success before it reads
/// ResultObject, and treats anything else as no value.
/// </summary>
public interface IMathService
{
    /// <summary>
    /// Calculates result from expression<br/>
    /// Returns SilverActionResult Body as Double number if successful
    /// </summary>
    /// <param name="expression">Mathematical expression to calculate</param>
    /// <returns>Result of expression [double]</returns>
    SilverActionResult CalculateExpression(string expression);

    /// <summary>
    /// Validates mathematical expression and its parameters<br/>
    /// Will try to evaluate it with test values if it is valid expression, else will not have an issue
    /// </summary>
    /// <param name="expression">Mathematical expression to validate</param>
    /// <param name="action">Action in which to search for parameters</param>
    SilverActionResult ValidateExpression(string expression, IAction action);
}
