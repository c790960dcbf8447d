using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services;

/// <summary>
/// Evaluates values, conditions and parameter values against business entities, actions or plain
/// dictionaries.
/// </summary>
public interface IValueEvaluatorService
{
    /// <summary>
    /// Settable, so a holder can replace the whole Errors instance.
    /// </summary>
    Errors Errors { get; set; }

    /// <summary>
    /// Evaluates the given value, can be any object type
    /// </summary>
    /// <param name="value">The value to evaluate.</param>
    /// <returns>The result of the evaluation.</returns>
    object? Evaluate(string value);

    /// <summary>
    /// Evaluates a boolean expression.
    /// </summary>
    /// <param name="value">The boolean expression to evaluate.</param>
    /// <returns>True if the expression is true.</returns>
    bool EvaluateBoolean(string value);

    /// <summary>
    /// Evaluates a condition based on the provided values, data type, and operator.
    /// </summary>
    /// <param name="value1">The first value to compare.</param>
    /// <param name="value2">The second value to compare.</param>
    /// <param name="dataType">The data type of the values.</param>
    /// <param name="_operator">The operator defined in StaticValues to apply to the comparison.</param>
    /// <returns>True if the condition is met, false otherwise.</returns>
    bool EvaluateCondition(object? value1, object? value2, string dataType, string _operator);

    /// <summary>
    /// Evaluates a constraint condition based on the provided ConstraintEditModel.
    /// </summary>
    /// <param name="constraint">The ConstraintEditModel representing the constraint.</param>
    /// <returns>True if the condition is met, false otherwise.</returns>
    bool EvaluateCondition(ConstraintEditModel constraint);

    /// <summary>
    /// Retrieves the value of a parameter.
    /// </summary>
    /// <param name="parameter">The parameter to retrieve the value for.</param>
    /// <param name="be">The IBusinessEntity to search for this parameter.</param>
    /// <returns>The value of the parameter.</returns>
    string GetParameterValue(SilverParameter parameter, IBusinessEntity be);

    /// <summary>
    /// Gets the parameter value based on the specified parameter and action.
    /// </summary>
    /// <param name="parameter">The parameter to retrieve the value for.</param>
    /// <param name="action">The action associated with the parameter.</param>
    /// <returns>The value of the specified parameter.</returns>
    string GetParameterValue(SilverParameter parameter, IAction action);

    /// <summary>
    /// Retrieves the value of a parameter.
    /// </summary>
    /// <param name="parameter">The parameter to retrieve the value for.</param>
    /// <returns>The value of the parameter.</returns>
    string? GetParameterValue(SilverParameter parameter);

    /// <summary>
    /// Retrieves the value of a parameter from the content.
    /// </summary>
    /// <param name="content">The content to retrieve the parameter value from.</param>
    /// <param name="values">The dictionary containing the parameter values.</param>
    /// <returns>The value of the parameter.</returns>
    string GetParameterValue(string content, Dictionary<string, string> values);

    /// <summary>
    /// Evaluates the value of a parameter based on the provided action.
    /// </summary>
    /// <param name="value">The value to evaluate.</param>
    /// <param name="action">The action to consider for evaluation.</param>
    /// <returns>The evaluated value of the parameter.</returns>
    string GetParameterValue(string value, IAction action);

    /// <summary>
    /// Retrieves the value of a parameter based on its name and the associated business entity.
    /// </summary>
    /// <param name="propertyName">The name of the parameter.</param>
    /// <param name="be">The associated business entity.</param>
    /// <returns>The value of the parameter.</returns>
    string? GetParameterValue(string propertyName, IBusinessEntity be);
}
