using System;
using System.Collections.Generic;
using System.Linq;
using Silver.Models.Actions.Compact;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

internal static class ActionFlowConditionConversion
{
    /// <summary>
    /// Builds one ConstraintEditModel per condition, in input order, so the result has exactly as
    /// many constraints as there are conditions. The first invalid condition throws and stops the
    /// whole batch.
    /// </summary>
    public static ConstraintsEditModel CompileAll(IEnumerable<ActionCompactConditionSpecification> conditions, ActionFlowCompilationContext context)
    {
        ConstraintsEditModel constraints = new ConstraintsEditModel();
        // A null sequence is treated as empty and yields a ConstraintsEditModel with no
        // constraints.
        foreach (ActionCompactConditionSpecification condition in conditions ?? Array.Empty<ActionCompactConditionSpecification>())
        {
            // A null element counts as a missing left operand and throws. Right may be omitted
            // only for IsNull and IsNotNull, as RequiresRightOperand decides. For example,
            // GreaterThan with no Right throws, while IsNull with no Right passes.
            if (condition?.Left == null || (RequiresRightOperand(condition.Operator) && condition.Right == null))
            {
                throw new ActionFlowCompilationException("Conditions require left and right parameters.");
            }

            constraints.Constraint.Add(new ConstraintEditModel
            {
                PropertyName = condition.Name ?? string.Empty,
                PropertyParameter = context.CompileParameter(condition.Left),
                Operator = CompileOperator(condition.Operator),
                PropertyValueParameter = condition.Right == null ? new SilverParameter() : context.CompileParameter(condition.Right),
                DataType = CompileDataType(condition.DataType),
                BasementDomain = condition.BasementDomain ?? string.Empty,
                BasementDomainIdentifier = condition.BasementDomainIdentifier ?? string.Empty
            });
        }

        return constraints;
    }

    /// <summary>
    /// Puts every constraint into the All list of a single group, so the constraints are read as
    /// AND-ed together. A null ConstraintsEditModel yields an empty group.
    /// </summary>
    public static ActionCompactConditionGroupSpecification DecompileAll(ConstraintsEditModel constraints, Models.Actions.IAction action, ActionFlowDecompilationContext context)
    {
        ActionCompactConditionGroupSpecification group = new ActionCompactConditionGroupSpecification();
        foreach (ConstraintEditModel constraint in constraints?.Constraint ?? new System.Collections.ObjectModel.ObservableCollection<ConstraintEditModel>())
        {
            // For IsNull and IsNotNull, Right is set to null whatever PropertyValueParameter
            // holds. This mirrors the empty parameter that CompileAll writes for those operators.
            group.All.Add(new ActionCompactConditionSpecification
            {
                Name = EmptyToNull(constraint.PropertyName),
                Left = context.DecompileParameter(constraint.PropertyParameter, action),
                Operator = DecompileOperator(constraint.Operator),
                Right = IsNullOperator(constraint.Operator) ? null : context.DecompileParameter(constraint.PropertyValueParameter, action),
                DataType = DecompileDataType(constraint.DataType),
                BasementDomain = EmptyToNull(constraint.BasementDomain),
                BasementDomainIdentifier = EmptyToNull(constraint.BasementDomainIdentifier)
            });
        }

        return group;
    }

    /// <summary>
    /// Maps each operator to its stored code, for example GreaterThanOrEqualTo to "GE". Any value
    /// outside the twelve listed members throws.
    /// </summary>
    public static string CompileOperator(ActionCompactConditionOperator value) => value switch
    {
        ActionCompactConditionOperator.EqualTo => "EQ",
        ActionCompactConditionOperator.NotEqualTo => "NE",
        ActionCompactConditionOperator.GreaterThan => "GT",
        ActionCompactConditionOperator.GreaterThanOrEqualTo => "GE",
        ActionCompactConditionOperator.LessThan => "LT",
        ActionCompactConditionOperator.LessThanOrEqualTo => "LE",
        ActionCompactConditionOperator.Contains => "Contains",
        ActionCompactConditionOperator.NotContains => "NotContains",
        ActionCompactConditionOperator.StartsWith => "StartsWith",
        ActionCompactConditionOperator.EndsWith => "EndsWith",
        ActionCompactConditionOperator.IsNull => "IsNull",
        ActionCompactConditionOperator.IsNotNull => "IsNotNull",
        _ => throw new ActionFlowCompilationException($"Condition operator '{value}' is not supported.")
    };

    public static ActionCompactConditionOperator DecompileOperator(string value) => value switch
    {
        "EQ" => ActionCompactConditionOperator.EqualTo,
        "NE" => ActionCompactConditionOperator.NotEqualTo,
        "GT" => ActionCompactConditionOperator.GreaterThan,
        "GE" => ActionCompactConditionOperator.GreaterThanOrEqualTo,
        "LT" => ActionCompactConditionOperator.LessThan,
        "LE" => ActionCompactConditionOperator.LessThanOrEqualTo,
        "Contains" => ActionCompactConditionOperator.Contains,
        "NotContains" => ActionCompactConditionOperator.NotContains,
        "StartsWith" => ActionCompactConditionOperator.StartsWith,
        "EndsWith" => ActionCompactConditionOperator.EndsWith,
        "IsNull" => ActionCompactConditionOperator.IsNull,
        "IsNotNull" => ActionCompactConditionOperator.IsNotNull,
        _ => throw new ActionFlowCompilationException($"Condition operator '{value}' is not supported.")
    };

    /// <summary>
    /// Stored data-type codes are lower-case names, for example DateTime to "datetime". An unlisted
    /// enum value throws.
    /// </summary>
    public static string CompileDataType(ActionCompactConditionDataType value) => value switch
    {
        ActionCompactConditionDataType.String => "string",
        ActionCompactConditionDataType.Int => "int",
        ActionCompactConditionDataType.Boolean => "boolean",
        ActionCompactConditionDataType.Float => "float",
        ActionCompactConditionDataType.DateTime => "datetime",
        ActionCompactConditionDataType.Date => "date",
        ActionCompactConditionDataType.Time => "time",
        ActionCompactConditionDataType.Guid => "guid",
        ActionCompactConditionDataType.OleDbImage => "oledbimage",
        _ => throw new ActionFlowCompilationException($"Condition data type '{value}' is not supported.")
    };

    /// <summary>
    /// Exact, case-sensitive inverse of CompileDataType. A null or unknown code throws.
    /// </summary>
    public static ActionCompactConditionDataType DecompileDataType(string value) => value switch
    {
        "string" => ActionCompactConditionDataType.String,
        "int" => ActionCompactConditionDataType.Int,
        "boolean" => ActionCompactConditionDataType.Boolean,
        "float" => ActionCompactConditionDataType.Float,
        "datetime" => ActionCompactConditionDataType.DateTime,
        "date" => ActionCompactConditionDataType.Date,
        "time" => ActionCompactConditionDataType.Time,
        "guid" => ActionCompactConditionDataType.Guid,
        "oledbimage" => ActionCompactConditionDataType.OleDbImage,
        _ => throw new ActionFlowCompilationException($"Condition data type '{value}' is not supported.")
    };

    /// <summary>
    /// Reverses the empty-string defaults written by CompileAll, so an omitted name or domain comes
    /// back as null.
    /// </summary>
    private static string EmptyToNull(string value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// False only for the two null-check operators. Every other operator, including an undefined
    /// enum value, needs Right.
    /// </summary>
    public static bool RequiresRightOperand(ActionCompactConditionOperator value) => value != ActionCompactConditionOperator.IsNull && value != ActionCompactConditionOperator.IsNotNull;

    /// <summary>
    /// Works on the stored string code and compares case-insensitively, so "isnull" also counts as
    /// a null check here.
    /// </summary>
    public static bool IsNullOperator(string value) => string.Equals(value, "IsNull", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "IsNotNull", StringComparison.OrdinalIgnoreCase);
}
