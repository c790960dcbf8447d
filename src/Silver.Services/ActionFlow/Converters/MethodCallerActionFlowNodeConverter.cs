using System.Collections.Generic;
using System.Linq;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters;

public sealed class MethodCallerActionFlowNodeConverter : ActionFlowNodeConverter<MethodCallerAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.MethodCaller;

    protected override MethodCallerAction CompileAction(
        ActionCompactNodeSpecification specification,
        ActionFlowCompilationContext context)
    {
        // A missing methodCaller block is rejected here, so CompileConfiguration can assume a
        // non-null configuration.
        var configuration = specification.MethodCaller ?? throw new ActionFlowCompilationException(
            $"Method caller '{specification.Name}' requires a 'methodCaller' configuration.");
        return CompileConfiguration(configuration, context, specification.Name);
    }

    /// <summary>
    /// Internal and static so other converters can reuse it; they pass requiredResultType to limit
    /// public returns and result selection to that variable type.
    /// </summary>
    internal static MethodCallerAction CompileConfiguration(
        MethodCallerActionCompactConfiguration configuration,
        ActionFlowCompilationContext context,
        string actionName,
        ActionVariableTypes? requiredResultType = null)
    {
        if (string.IsNullOrWhiteSpace(configuration.MethodId))
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{actionName}' requires a methodId.");
        }
        var action = new MethodCallerAction
        {
            MethodId = configuration.MethodId,
            MethodName = configuration.MethodName,
            WaitForCompletion = configuration.WaitForCompletion,
            IsActive = configuration.IsActive,
            PreSetupBreakpoint = configuration.PreSetupBreakpoint,
            PostSetupBreakpoint = configuration.PostSetupBreakpoint,
            CancelOnError = configuration.CancelOnError
        };
        foreach (var argument in configuration.RequiredParameters)
        {
            if (argument == null || string.IsNullOrWhiteSpace(argument.Name))
            {
                throw new ActionFlowCompilationException(
                    $"Method caller '{actionName}' contains an unnamed required parameter.");
            }
            // An argument whose parameter names an alias takes the resolved alias's ID, so
            // references to that alias point at this argument; with no alias, or if no alias is
            // returned, a fresh ID is generated.
            var alias = !string.IsNullOrWhiteSpace(argument.Parameter?.Alias)
                ? context.ResolveAlias(argument.Parameter.Alias)
                : null;
            // The action is passed in as owner of each argument's metadata.
            action.RequiredParameters.Add(new ActionVariableDynamicMeta(action)
            {
                ID = alias?.ID ?? context.IdGenerator.NewId(),
                Name = argument.Name,
                Type = argument.Type,
                IsRequired = argument.IsRequired,
                BusinessEntityName = argument.BusinessEntityName,
                Parameter = context.CompileParameter(argument.Parameter)
            });
        }
        // Return values are always stored as required, and Variable is set to the return's own
        // Name.
        foreach (var result in configuration.ReturnParameters)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.Name))
            {
                throw new ActionFlowCompilationException(
                    $"Method caller '{actionName}' contains an unnamed return parameter.");
            }
            action.ReturnParameters.Add(new ActionVariableMeta(action)
            {
                ID = context.IdGenerator.NewId(),
                Name = result.Name,
                Type = result.Type,
                IsRequired = true,
                LocalName = result.LocalName,
                BusinessEntityName = result.BusinessEntityName,
                Variable = result.Name
            });
        }
        // Checked only after both loops, because the return count is needed: a call that is not
        // awaited cannot supply return values.
        if (!action.WaitForCompletion && action.ReturnParameters.Count > 0)
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{actionName}' cannot disable waitForCompletion because it has return values.");
        }
        // Runs after the return list is complete, since selection looks up returns by name and
        // sets MainValue on at most one of them.
        ApplyResultSelection(action, configuration.Result, requiredResultType, actionName);
        // A public return is one of the required type, or any return when no type is given.
        var publicReturnCount = requiredResultType.HasValue
            ? action.ReturnParameters.Count(parameter => parameter.Type == requiredResultType.Value)
            : action.ReturnParameters.Count;
        if (publicReturnCount == 1)
        {
            configuration.Result = null;
        }
        return action;
    }

    /// <summary>
    /// The whole configuration is rebuilt from the action and replaces any existing methodCaller
    /// block on the specification.
    /// </summary>
    protected override void DecompileAction(
        MethodCallerAction action,
        ActionCompactNodeSpecification specification,
        ActionFlowDecompilationContext context)
    {
        specification.MethodCaller = DecompileConfiguration(action, context);
    }

    internal static MethodCallerActionCompactConfiguration DecompileConfiguration(
        MethodCallerAction action,
        ActionFlowDecompilationContext context,
        ActionVariableTypes? requiredResultType = null)
    {
        // Repeats the compile-time rules on the action model, because the action may have been
        // built or edited outside this converter.
        if (!action.WaitForCompletion && action.ReturnParameters.Count > 0)
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{action.Name}' cannot disable waitForCompletion because it has return values.");
        }
        // MainValue marks the selected result. ApplyResultSelection sets it on at most one return,
        // but an action built elsewhere can carry more.
        var selectedResults = action.ReturnParameters
            .Where(parameter => parameter.MainValue)
            .ToList();
        if (selectedResults.Count > 1)
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{action.Name}' has more than one selected result.");
        }
        var selectedResult = selectedResults.SingleOrDefault();
        // A selected result outside the required type is rejected even if other returns qualify.
        if (selectedResult != null && requiredResultType.HasValue &&
            selectedResult.Type != requiredResultType.Value)
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{action.Name}' selects result '{selectedResult.Name}', " +
                $"which is not of type '{requiredResultType.Value}'.");
        }
        var publicReturns = requiredResultType.HasValue
            ? action.ReturnParameters
                .Where(parameter => parameter.Type == requiredResultType.Value)
                .ToList()
            : action.ReturnParameters.ToList();
        if (requiredResultType.HasValue && publicReturns.Count == 0)
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{action.Name}' requires at least one {requiredResultType.Value} return value.");
        }
        if (requiredResultType.HasValue && publicReturns.Count > 1 && selectedResult == null)
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{action.Name}' must select a result when the method " +
                $"has multiple {requiredResultType.Value} return values.");
        }
        // Result is written only for more than one public return. With a single one it stays null
        // even if that return is selected, and a later compile leaves MainValue unset.
        var configuration = new MethodCallerActionCompactConfiguration
        {
            MethodId = action.MethodId,
            MethodName = action.MethodName,
            WaitForCompletion = action.WaitForCompletion,
            IsActive = action.IsActive,
            PreSetupBreakpoint = action.PreSetupBreakpoint,
            PostSetupBreakpoint = action.PostSetupBreakpoint,
            CancelOnError = action.CancelOnError,
            Result = publicReturns.Count > 1 ? selectedResult?.Name : null
        };
        foreach (var argument in action.RequiredParameters)
        {
            // A null argument type becomes the enum's default value, because the compact form
            // holds a non-nullable type.
            configuration.RequiredParameters.Add(new MethodArgumentCompactSpecification
            {
                Name = argument.Name,
                Type = argument.Type.GetValueOrDefault(),
                IsRequired = argument.IsRequired,
                BusinessEntityName = argument.BusinessEntityName,
                Parameter = context.DecompileParameter(argument.Parameter, action)
            });
        }
        // LocalName and BusinessEntityName are kept. Variable is not written, because compile sets
        // it back to Name.
        foreach (var result in action.ReturnParameters)
        {
            configuration.ReturnParameters.Add(new MethodReturnCompactSpecification
            {
                Name = result.Name,
                Type = result.Type.GetValueOrDefault(),
                IsRequired = true,
                LocalName = result.LocalName,
                BusinessEntityName = result.BusinessEntityName
            });
        }
        return configuration;
    }

    /// <summary>
    /// Finds the selected result among public returns by exact, case-sensitive name and sets
    /// MainValue on it. A blank name selects nothing.
    /// </summary>
    private static void ApplyResultSelection(
        MethodCallerAction action,
        string? selectedResult,
        ActionVariableTypes? requiredResultType,
        string actionName)
    {
        var publicReturns = requiredResultType.HasValue
            ? action.ReturnParameters
                .Where(parameter => parameter.Type == requiredResultType.Value)
                .ToList()
            : action.ReturnParameters.ToList();
        // A required type with no returns of that type fails whether or not a result was named.
        if (requiredResultType.HasValue && publicReturns.Count == 0)
        {
            throw new ActionFlowCompilationException(
                $"Method caller '{actionName}' requires at least one {requiredResultType.Value} return value.");
        }
        if (string.IsNullOrWhiteSpace(selectedResult))
        {
            // No selection is allowed with one public return, or with any number when no type is
            // required.
            if (requiredResultType.HasValue && publicReturns.Count > 1)
            {
                throw new ActionFlowCompilationException(
                    $"Method caller '{actionName}' must select a result when the method " +
                    $"has multiple {requiredResultType.Value} return values.");
            }
            return;
        }
        var matches = publicReturns
            .Where(parameter => string.Equals(
                parameter.Name,
                selectedResult,
                System.StringComparison.Ordinal))
            .ToList();
        // Fails on no match and also on two public returns with the same name, so an ambiguous
        // selection is never accepted.
        if (matches.Count != 1)
        {
            var typeSuffix = requiredResultType.HasValue
                ? $" of type '{requiredResultType.Value}'"
                : string.Empty;
            throw new ActionFlowCompilationException(
                $"Method caller '{actionName}' selects unknown result " +
                $"'{selectedResult}'{typeSuffix}.");
        }
        matches[0].MainValue = true;
    }

    /// <summary>
    /// A variable counts as the method's return value only when Variable is "Return" and LocalName
    /// is "ReturnResult", as CreateOutputSource sets them. Any other variable goes to the base
    /// converter.
    /// </summary>
    public override string GetSourceKey(IAction action, ActionVariableMeta variable)
    {
        return string.Equals(variable.Variable, "Return", System.StringComparison.Ordinal)
               && string.Equals(variable.LocalName, "ReturnResult",
                   System.StringComparison.Ordinal)
            ? "return"
            : base.GetSourceKey(action, variable);
    }

    public override ActionVariableMeta? CreateOutputSource(
        IAction action,
        ActionCompactOutputSpecification output)
    {
        // Any other source gives null, meaning this converter supplies no variable for that
        // output.
        if (!string.Equals(output.Source, "return", System.StringComparison.Ordinal)) return null;
        // The variable's ID and SourceActionId are both the action's own ID. SourceAction joins
        // display name and name with a colon, such as "Display:Name".
        return new ActionVariableMeta
        {
            ID = action.ActionId,
            Name = "Return",
            Variable = "Return",
            LocalName = "ReturnResult",
            Type = output.Type.GetValueOrDefault(),
            SourceActionId = action.ActionId,
            SourceAction = action.DisplayName + ":" + action.Name
        };
    }
}
