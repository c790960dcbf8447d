/*
 * Turns compact parameter specifications into Silver parameters by resolving action names and
 * variable aliases against scoped lookup tables, and maps stored action ids and variable
 * references on an action back to those names. A compilation context holds one action-name table
 * and two alias tables. CreateChild builds a nested scope: it copies the cascaded aliases, starts
 * an empty parameter table and shares the action-name table, so an action registered through any
 * context made this way is visible to all of them. Both contexts report failures with
 * ActionFlowCompilationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow;

/// <summary>
/// Raised when a name, alias or id cannot be resolved, or when an outgoing alias is blank or
/// already in scope.
/// </summary>
public sealed class ActionFlowCompilationException : Exception
{
    public ActionFlowCompilationException(string message) : base(message)
    {
    }

    public ActionFlowCompilationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Binds semantic action and variable names while compiling one flow.
/// </summary>
public sealed class ActionFlowCompilationContext
{
    /// <summary>
    /// Aliases that pass down through every nested scope; CreateChild copies them and adds new
    /// cascaded outputs.
    /// </summary>
    private readonly Dictionary<string, ActionVariableMeta> cascadedAliases;
    /// <summary>
    /// Aliases visible only in the scope they were given to; they are checked before cascaded
    /// aliases, so a parameter alias hides a cascaded one of the same name.
    /// </summary>
    private readonly Dictionary<string, ActionVariableMeta> parameterAliases;
    private readonly Dictionary<string, string> actionIdsByName;

    public ActionFlowCompilationContext(
        IActionFlowIdGenerator idGenerator,
        IDictionary<string, ActionVariableMeta> cascadedAliases = null,
        IDictionary<string, ActionVariableMeta> parameterAliases = null,
        Dictionary<string, string> actionIdsByName = null)
    {
        IdGenerator = idGenerator;
        // Both alias tables are copied with ordinal comparison, so later additions never reach the
        // caller's dictionaries and names match case-sensitively.
        this.cascadedAliases = cascadedAliases == null
            ? new Dictionary<string, ActionVariableMeta>(StringComparer.Ordinal)
            : new Dictionary<string, ActionVariableMeta>(cascadedAliases, StringComparer.Ordinal);
        this.parameterAliases = parameterAliases == null
            ? new Dictionary<string, ActionVariableMeta>(StringComparer.Ordinal)
            : new Dictionary<string, ActionVariableMeta>(parameterAliases, StringComparer.Ordinal);
        // Unlike the alias tables, a supplied action-name table is kept by reference, which is how
        // CreateChild shares it; a supplied dictionary keeps its own comparer.
        this.actionIdsByName = actionIdsByName ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public IActionFlowIdGenerator IdGenerator { get; }

    /// <summary>
    /// Blank names are ignored, and registering a name again replaces its id, so the last
    /// registration wins.
    /// </summary>
    public void RegisterAction(string name, string actionId)
    {
        if (!string.IsNullOrWhiteSpace(name))
            actionIdsByName[name] = actionId;
    }

    /// <summary>
    /// An action must be registered before anything refers to it; otherwise this throws instead of
    /// returning null.
    /// </summary>
    public string ResolveActionId(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !actionIdsByName.TryGetValue(name, out var actionId))
            throw new ActionFlowCompilationException($"Action '{name}' is not available at this point in the graph.");

        return actionId;
    }

    /// <summary>
    /// Looks in the parameter aliases first and then in the cascaded ones; a blank or unknown alias
    /// throws.
    /// </summary>
    public ActionVariableMeta ResolveAlias(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
            throw new ActionFlowCompilationException("A variable alias is required.");

        if (parameterAliases.TryGetValue(alias, out var parameter))
            return parameter;

        if (cascadedAliases.TryGetValue(alias, out var cascaded))
            return cascaded;

        throw new ActionFlowCompilationException($"Variable alias '{alias}' is not available at this action.");
    }

    /// <summary>
    /// A null specification yields an empty parameter rather than an error; otherwise the literal
    /// fields are copied as given.
    /// </summary>
    public SilverParameter CompileParameter(ActionCompactParameterSpecification specification)
    {
        if (specification == null)
            return new SilverParameter();

        var parameter = new SilverParameter
        {
            Name = specification.Name,
            Value = specification.Value,
            ParameterType = specification.ParameterType,
            IntValue = specification.IntValue,
            DoubleValue = specification.DoubleValue,
            DateTimeValue = specification.DateTimeValue
        };

        // An alias overrides the literal value and type. For example, alias "total" bound to a
        // variable whose VariableName is "v1" gives type ActionParameter with Value "v1".
        if (!string.IsNullOrWhiteSpace(specification.Alias))
        {
            var reference = ResolveAlias(specification.Alias);
            parameter.ParameterType = SilverParameterType.ActionParameter;
            parameter.Value = reference.VariableName;
        }

        return parameter;
    }

    /// <summary>
    /// The child scope holds the inherited cascaded aliases plus the new cascaded outputs, and only
    /// the given parameter outputs, because the parent's parameter aliases are not carried over.
    /// Null sequences count as empty.
    /// </summary>
    internal ActionFlowCompilationContext CreateChild(IEnumerable<ActionVariableMeta> parameterOutputs, IEnumerable<ActionVariableMeta> cascadedOutputs)
    {
        var cascaded = new Dictionary<string, ActionVariableMeta>(cascadedAliases, StringComparer.Ordinal);
        var parameters = new Dictionary<string, ActionVariableMeta>(StringComparer.Ordinal);

        foreach (var output in cascadedOutputs ?? Enumerable.Empty<ActionVariableMeta>())
            AddAlias(cascaded, output);

        foreach (var output in parameterOutputs ?? Enumerable.Empty<ActionVariableMeta>())
            AddAlias(parameters, output);

        return new ActionFlowCompilationContext(IdGenerator, cascaded, parameters, actionIdsByName);
    }

    /// <summary>
    /// Rejects blank names and any name already in the table, so a new cascaded output cannot
    /// shadow an inherited cascaded alias.
    /// </summary>
    private static void AddAlias(IDictionary<string, ActionVariableMeta> aliases, ActionVariableMeta output)
    {
        if (string.IsNullOrWhiteSpace(output.Name))
            throw new ActionFlowCompilationException("An outgoing variable alias is required.");

        if (aliases.ContainsKey(output.Name))
            throw new ActionFlowCompilationException($"Variable alias '{output.Name}' is already in scope.");

        aliases.Add(output.Name, output);
    }
}

/// <summary>
/// Maps persisted Silver ids back to stable action names and canonical aliases.
/// </summary>
public sealed class ActionFlowDecompilationContext
{
    private readonly IReadOnlyDictionary<string, string> actionNamesById;

    /// <summary>
    /// Without a table, ResolveActionName throws for every id, because the empty default holds
    /// none.
    /// </summary>
    public ActionFlowDecompilationContext(IReadOnlyDictionary<string, string> actionNamesById = null)
    {
        this.actionNamesById = actionNamesById ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public string ResolveActionName(string actionId)
    {
        if (string.IsNullOrWhiteSpace(actionId) || !actionNamesById.TryGetValue(actionId, out var name))
            throw new ActionFlowCompilationException($"Action id '{actionId}' cannot be resolved to a semantic action name.");

        return name;
    }

    /// <summary>
    /// Reverses CompileParameter. The literal fields are copied; a variable reference then becomes
    /// an alias set to the matching variable's Name, with Value cleared. A Variable parameter holds
    /// a variable ID and must match a variable. An ActionParameter holds a VariableName token.
    /// </summary>
    public ActionCompactParameterSpecification DecompileParameter(SilverParameter parameter, IAction action)
    {
        if (parameter == null)
            return null;

        var specification = new ActionCompactParameterSpecification
        {
            Name = parameter.Name,
            Value = parameter.Value,
            ParameterType = parameter.ParameterType,
            IntValue = parameter.IntValue,
            DoubleValue = parameter.DoubleValue,
            DateTimeValue = parameter.DateTimeValue
        };

        if (parameter.ParameterType == SilverParameterType.Variable)
        {
            var variable = FindVariableById(action, parameter.Value);
            if (variable == null)
                throw new ActionFlowCompilationException($"Incoming variable '{parameter.Value}' cannot be resolved to a semantic alias.");

            specification.Value = null;
            specification.Alias = variable.Name;
        }
        else if (parameter.ParameterType == SilverParameterType.ActionParameter)
        {
            // An unmatched token is kept as a plain value instead of throwing, unlike the Variable
            // case above.
            var variable = FindVariableByToken(action, parameter.Value);
            if (variable != null)
            {
                specification.Value = null;
                specification.Alias = variable.Name;
            }
        }

        return specification;
    }

    /// <summary>
    /// A blank id means there is no variable and returns null; a non-blank id that matches no
    /// variable on the action throws.
    /// </summary>
    public string ResolveAliasById(IAction action, string variableId)
    {
        if (string.IsNullOrWhiteSpace(variableId))
            return null;

        var variable = FindVariableById(action, variableId);
        if (variable == null)
            throw new ActionFlowCompilationException($"Variable '{variableId}' cannot be resolved to a semantic alias.");

        return variable.Name;
    }

    private static ActionVariableMeta FindVariableById(IAction action, string variableId)
    {
        return GetAvailableVariables(action)
            .FirstOrDefault(variable => variable.ID == variableId);
    }

    private static ActionVariableMeta FindVariableByToken(IAction action, string variableToken)
    {
        if (string.IsNullOrWhiteSpace(variableToken))
            return null;

        return GetAvailableVariables(action)
            .FirstOrDefault(variable => string.Equals(variable.VariableName, variableToken, StringComparison.Ordinal));
    }

    /// <summary>
    /// The three incoming lists are searched before the three outgoing ones, and FirstOrDefault
    /// takes the earliest match. This order decides which variable wins when an ID or token appears
    /// twice.
    /// </summary>
    private static IEnumerable<ActionVariableMeta> GetAvailableVariables(IAction action)
    {
        return action.IncomingVariableMeta
            .Concat(action.IncomingCascadedVariablesMeta)
            .Concat(action.IncomingIndexVariablesMeta)
            .Concat(action.OutgoingVariablesMeta)
            .Concat(action.OutgoingCascadedVariablesMeta)
            .Concat(action.OutgoingIndexVariablesMeta);
    }
}
