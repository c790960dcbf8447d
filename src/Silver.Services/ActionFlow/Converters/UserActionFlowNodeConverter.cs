using System;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

public sealed class UserActionFlowNodeConverter : ActionFlowNodeConverter<UserAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.User;

    protected override UserAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.User ?? throw new ActionFlowCompilationException(
            $"User action '{specification.Name}' requires a 'user' configuration.");
        if (configuration.Visibility != ActionCompactAvailability.Always
            || configuration.Enabled != ActionCompactAvailability.Always)
        {
            throw new ActionFlowCompilationException(
                "UserAction visibility and enabled availability must be 'always'; use visibleWhen or enabledWhen for conditions.");
        }
        // Null, empty and whitespace-only targets are all rejected.
        if (string.IsNullOrWhiteSpace(configuration.Target))
        {
            throw new ActionFlowCompilationException(
                $"User action '{specification.Name}' requires a target controller.");
        }
        // Clears inactive method configurations on the specification's own configuration object,
        // so the input is changed as a side effect of compiling.
        if (configuration.VisibilityMethod?.IsActive != true) configuration.VisibilityMethod = null;
        if (configuration.EnableMethod?.IsActive != true) configuration.EnableMethod = null;
        // The condition groups are compiled inside this initializer, so an invalid condition
        // throws before either availability method is compiled.
        var action = new UserAction
        {
            AiSummary = configuration.AiSummary,
            TargetController = configuration.Target,
            Published = configuration.Published,
            DisplayLabel = context.CompileParameter(configuration.DisplayLabel),
            ButtonStyle = ActionFlowConversion.CompileButton(configuration.Button),
            AllowBulk = configuration.AllowBulk,
            AllowCancel = configuration.AllowCancel,
            ActionRunType = configuration.RunType,
            VisibleConstraints = CompileConditions(
                configuration.VisibleWhen, context, specification.Name, "visibleWhen"),
            EnableConstraints = CompileConditions(
                configuration.EnabledWhen, context, specification.Name, "enabledWhen")
        };
        // The name passed down joins the action name and the setting name; for an action named
        // Approve it is "Approve.visibilityMethod".
        action.VisibilityMethod = CompileAvailabilityMethod(
            configuration.VisibilityMethod, context, specification.Name, "visibilityMethod");
        action.EnableMethod = CompileAvailabilityMethod(
            configuration.EnableMethod, context, specification.Name, "enableMethod");
        return action;
    }

    protected override void DecompileAction(
        UserAction action,
        ActionCompactNodeSpecification specification,
        ActionFlowDecompilationContext context)
    {
        // Visibility and Enabled are always written as Always to match the compile check; the
        // label, button, condition groups and methods may come out null.
        specification.User = new UserActionCompactConfiguration
        {
            AiSummary = action.AiSummary,
            Target = action.TargetController,
            Published = action.Published,
            DisplayLabel = DecompileDisplayLabel(action.DisplayLabel, action, context),
            Button = DecompileButton(action.ButtonStyle),
            Visibility = ActionCompactAvailability.Always,
            Enabled = ActionCompactAvailability.Always,
            VisibleWhen = DecompileConditions(
                action.VisibleConstraints, action, context),
            EnabledWhen = DecompileConditions(
                action.EnableConstraints, action, context),
            VisibilityMethod = DecompileAvailabilityMethod(
                action.VisibilityMethod, context),
            EnableMethod = DecompileAvailabilityMethod(
                action.EnableMethod, context),
            AllowBulk = action.AllowBulk,
            AllowCancel = action.AllowCancel,
            RunType = action.ActionRunType
        };
    }
    
    private static ActionCompactParameterSpecification? DecompileDisplayLabel(
        SilverParameter displayLabel,
        UserAction action,
        ActionFlowDecompilationContext context)
    {
        if (displayLabel == null || string.IsNullOrWhiteSpace(displayLabel.Name)
            && string.IsNullOrWhiteSpace(displayLabel.Value)
            && !displayLabel.IntValue.HasValue
            && !displayLabel.DoubleValue.HasValue
            && !displayLabel.DateTimeValue.HasValue)
        {
            return null;
        }
        return context.DecompileParameter(displayLabel, action);
    }

    /// <summary>
    /// Returns null for a button with no text, icon, class or icon flags, so an all-default style
    /// is not written out; a button with only IconOnly set is kept.
    /// </summary>
    private static ActionCompactButtonStyle? DecompileButton(SilverButtonStyle button)
    {
        if (button == null || string.IsNullOrWhiteSpace(button.ButtonText)
            && string.IsNullOrWhiteSpace(button.Icon)
            && !button.IconFirst
            && !button.IconOnly
            && string.IsNullOrWhiteSpace(button.ButtonClass))
        {
            return null;
        }
        return ActionFlowConversion.DecompileButton(button);
    }

    public override string GetSourceKey(
        IAction action,
        ActionVariableMeta variable)
    {
        // This check uses Variable rather than LocalName, unlike the file converters' overrides.
        if (variable.Variable == "BusinessEntityVariable")
        {
            return "businessEntity";
        }
        return base.GetSourceKey(action, variable);
    }
    private static ConstraintsEditModel CompileConditions(
        ActionCompactConditionGroupSpecification? specification,
        ActionFlowCompilationContext context,
        string actionName,
        string configurationName)
    {
        // A missing group compiles to an empty constraint model, but a group that is present with
        // no entries throws below.
        var constraints = new ConstraintsEditModel();
        if (specification == null) return constraints;
        if (specification.All == null || specification.All.Count == 0)
        {
            throw new ActionFlowCompilationException(
                $"User action '{actionName}' {configurationName} requires at least one condition.");
        }
        foreach (var condition in specification.All)
        {
            // A null entry or a missing left side always fails; a missing right side fails only
            // when RequiresRightOperand says the operator needs one.
            if (condition?.Left == null || ActionFlowConditionConversion.RequiresRightOperand(condition.Operator) && condition.Right == null)
            {
                throw new ActionFlowCompilationException(
                    $"User action '{actionName}' {configurationName} conditions require left and right values.");
            }
            constraints.Constraint.Add(new ConstraintEditModel
            {
                PropertyName = condition.Name ?? string.Empty,
                PropertyParameter = context.CompileParameter(condition.Left),
                Operator = CompileOperator(condition.Operator),
                PropertyValueParameter = condition.Right == null
                    ? new SilverParameter()
                    : context.CompileParameter(condition.Right),
                DataType = CompileDataType(condition.DataType),
                BasementDomain = condition.BasementDomain ?? string.Empty,
                BasementDomainIdentifier = condition.BasementDomainIdentifier ?? string.Empty
            });
        }
        return constraints;
    }

    private static ActionCompactConditionGroupSpecification? DecompileConditions(
        ConstraintsEditModel? constraints,
        IAction action,
        ActionFlowDecompilationContext context)
    {
        // A null model, a null list and an empty list all produce null, so no empty group is
        // written that would fail to compile again.
        if (constraints?.Constraint == null || constraints.Constraint.Count == 0)
        {
            return null;
        }
        var specification = new ActionCompactConditionGroupSpecification();
        foreach (var constraint in constraints.Constraint)
        {
            // Right is left null when IsNullOperator reports the operator as a null test;
            // PropertyName is kept as-is even when empty, unlike the two domain fields.
            specification.All.Add(new ActionCompactConditionSpecification
            {
                Name = constraint.PropertyName,
                Left = context.DecompileParameter(constraint.PropertyParameter, action),
                Operator = DecompileOperator(constraint.Operator),
                Right = ActionFlowConditionConversion.IsNullOperator(constraint.Operator) ? null : context.DecompileParameter(constraint.PropertyValueParameter, action),
                DataType = DecompileDataType(constraint.DataType),
                BasementDomain = EmptyToNull(constraint.BasementDomain),
                BasementDomainIdentifier = EmptyToNull(constraint.BasementDomainIdentifier)
            });
        }
        return specification;
    }

    /// <summary>
    /// An enum value missing from this table throws rather than producing an unknown code.
    /// </summary>
    private static string CompileOperator(ActionCompactConditionOperator value) => value switch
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

    /// <summary>
    /// Matching is exact and case-sensitive, so a stored "eq" throws instead of mapping to EqualTo.
    /// </summary>
    private static ActionCompactConditionOperator DecompileOperator(string value) => value switch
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
        _ => throw new ActionFlowCompilationException(
            $"Condition operator '{value}' is not supported.")
    };

    private static string CompileDataType(ActionCompactConditionDataType value) => value switch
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

    private static ActionCompactConditionDataType DecompileDataType(string value) => value switch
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
        _ => throw new ActionFlowCompilationException(
            $"Condition data type '{value}' is not supported.")
    };

    /// <summary>
    /// Both null and "" become null, while a whitespace-only string is kept.
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Always returns a method object, so a compiled UserAction never holds null availability
    /// methods.
    /// </summary>
    private static MethodCallerAction CompileAvailabilityMethod(
        MethodCallerActionCompactConfiguration? configuration,
        ActionFlowCompilationContext context,
        string userActionName,
        string configurationName)
    {
        // A null or inactive configuration yields a placeholder that carries only a fresh
        // ActionId.
        if (configuration is not { IsActive: true })
        {
            return new MethodCallerAction
            {
                ActionId = context.IdGenerator.NewId()
            };
        }
        // Requests a boolean result variable, since the method decides whether the action is
        // visible or enabled.
        var method = MethodCallerActionFlowNodeConverter.CompileConfiguration(
            configuration,
            context,
            $"{userActionName}.{configurationName}",
            ActionVariableTypes.BoolVariable);
        // Assigned after compilation, replacing any id set by CompileConfiguration, so both
        // branches take their id from context.IdGenerator.
        method.ActionId = context.IdGenerator.NewId();
        return method;
    }

    private static MethodCallerActionCompactConfiguration? DecompileAvailabilityMethod(
        MethodCallerAction? method,
        ActionFlowDecompilationContext context)
    {
        // Any method not marked active, including a placeholder that is not, is written back as
        // null and so disappears from the specification.
        if (method is not { IsActive: true }) return null;
        return MethodCallerActionFlowNodeConverter.DecompileConfiguration(
            method,
            context,
            ActionVariableTypes.BoolVariable);
    }
}
