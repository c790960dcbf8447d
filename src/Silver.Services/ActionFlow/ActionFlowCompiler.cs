/*
 * Converts between a compact, YAML-backed action specification and a live graph of IAction nodes,
 * in both directions. Compiling deserializes or canonicalizes the input, normalizes and checks the
 * specification tree, builds actions node by node through converters chosen by node type, wires
 * outgoing variables, then validates the graph and hashes its canonical YAML. The reverse
 * direction walks an action graph, picks converters by each action's runtime type, rebuilds the
 * specification and normalizes it by the same rules. A round-trip check chains both directions and
 * compares canonical YAML. Failures are logged through the error logger and rethrown.
 */
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.Actions.Graph;
using Silver.Services.ActionFlow.Converters;

namespace Silver.Services.ActionFlow;

/// <summary>
/// Keeps no per-call state apart from the converter lookups built once in the constructor; each
/// call creates its own visited sets and contexts.
/// </summary>
public sealed class ActionFlowCompiler : IActionFlowCompiler
{
    /// <summary>
    /// Caps the number of specification nodes counted during normalization; the 513th distinct node
    /// makes normalization throw.
    /// </summary>
    private const int MaximumNodes = 512;
    /// <summary>
    /// Depth limit shared by normalization and both recursive walks; the root is depth 0 and the
    /// check is strictly greater-than, so depths 0 through 64 (65 levels) pass.
    /// </summary>
    private const int MaximumDepth = 64;

    private readonly IActionFlowYamlSerializer yamlSerializer;

    /// <summary>
    /// Supplies each compiled action's ID and every new outgoing-variable ID and parameter ID
    /// produced during compilation.
    /// </summary>
    private readonly IActionFlowIdGenerator idGenerator;

    private readonly IActionFlowTrainingSanitizer trainingSanitizer;

    /// <summary>
    /// Calls through this field use a null-conditional, so a null logger turns failure logging off
    /// without breaking compilation.
    /// </summary>
    private readonly IActionFlowCompilerErrorLogger errorLogger;

    /// <summary>
    /// Maps each compact node type to the one converter used to build actions of that type; filled
    /// once in the constructor and not changed afterwards.
    /// </summary>
    private readonly IReadOnlyDictionary<ActionCompactNodeType, IActionFlowNodeConverter> convertersByNodeType;

    /// <summary>
    /// Maps exact runtime action types to converters for the reverse direction; one converter may
    /// claim several types, but each type belongs to a single converter.
    /// </summary>
    private readonly IReadOnlyDictionary<Type, IActionFlowNodeConverter> convertersByActionType;

    public ActionFlowCompiler(
        IActionFlowYamlSerializer yamlSerializer,
        IActionFlowIdGenerator idGenerator,
        IActionFlowTrainingSanitizer trainingSanitizer,
        IActionFlowCompilerErrorLogger errorLogger,
        IEnumerable<IActionFlowNodeConverter> converters)
    {
        this.yamlSerializer = yamlSerializer;
        this.idGenerator = idGenerator;
        this.trainingSanitizer = trainingSanitizer;
        this.errorLogger = errorLogger;

        // A null converter sequence is treated as empty, which then fails the check below, so
        // construction needs at least one converter.
        List<IActionFlowNodeConverter> converterList = converters?.ToList() ?? new List<IActionFlowNodeConverter>();
        if (converterList.Count == 0)
        {
            throw new ActionFlowCompilationException(
                "At least one action-flow node converter must be registered.");
        }

        // A duplicate node type throws here instead of letting a later registration replace an
        // earlier one.
        convertersByNodeType = CreateUniqueDictionary(
            converterList,
            converter => converter.NodeType,
            "compact node type");

        // Flattens each converter's ActionTypes into type-converter pairs so the uniqueness check
        // applies per action type; two converters that both list the same type make construction
        // throw.
        convertersByActionType = CreateUniqueDictionary(
            converterList.SelectMany(
                converter => converter.ActionTypes.Select(actionType =>
                    new ActionTypeConverter(actionType, converter))),
            item => item.ActionType,
            item => item.Converter,
            "Silver action type");
    }

    /// <summary>
    /// Parses YAML into a specification and compiles it; any failure, from parsing onwards, is
    /// logged with the raw YAML and rethrown with its stack intact.
    /// </summary>
    public ActionFlowCompilationResult Compile(string yaml)
    {
        try
        {
            ActionCompactSpecification specification =
                yamlSerializer.Deserialize(yaml);

            return CompileWorkingSpecification(specification);
        }
        catch (Exception exception)
        {
            LogFailure(
                "CompileYaml",
                exception: exception,
                inputYaml: yaml);
            throw;
        }
    }

    /// <summary>
    /// Compiles an in-memory specification by first sending it through canonical YAML and back.
    /// </summary>
    public ActionFlowCompilationResult Compile(ActionCompactSpecification specification)
    {
        if (specification is null)
        {
            throw new ArgumentNullException(nameof(specification));
        }

        try
        {
            // Normalization rewrites the specification it receives, so working on a freshly
            // deserialized copy keeps those edits off the caller's object and gives this path the
            // same shape the YAML path sees.
            string canonicalYaml = yamlSerializer.SerializeCanonical(specification);
            ActionCompactSpecification normalized = yamlSerializer.Deserialize(canonicalYaml);

            return CompileWorkingSpecification(normalized);
        }
        catch (Exception exception)
        {
            // The log carries the caller's specification as passed, not the normalized copy.
            LogFailure(
                "CompileSpecification",
                exception: exception,
                inputSpecification: specification);
            throw;
        }
    }

    /// <summary>
    /// Builds a compact specification from a live action graph, normalizes it, and returns it with
    /// its canonical YAML and semantic hash.
    /// </summary>
    public ActionFlowDecompilationResult Decompile(
        IAction action,
        ActionFlowDecompileOptions? options = null)
    {
        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        try
        {
            options ??= new ActionFlowDecompileOptions();

            // Runs variable propagation over the graph from three empty lists before any node is
            // read, the same call made after compiling.
            action.PassOnVariables(
                new List<ActionVariableMeta>(),
                new List<ActionVariableMeta>(),
                new List<ActionVariableMeta>());

            ActionCompactSpecification specification = new()
            {
                Version = 1,
                Scope = options.Scope,
                Root = DecompileNode(
                    action,
                    new HashSet<IAction>(),
                    0,
                    new ActionFlowDecompilationContext(BuildActionNamesById(action)))
            };

            NormalizeSpecification(specification);

            // Training exports are copied through canonical YAML, sanitized, then normalized
            // again, so anything the sanitizer edits is re-checked and re-sorted under the same
            // rules.
            if (options.Mode == ActionFlowExportMode.SanitizedTraining)
            {
                specification = yamlSerializer.Deserialize(
                    yamlSerializer.SerializeCanonical(specification));
                trainingSanitizer.Sanitize(specification);
                NormalizeSpecification(specification);
            }

            // The hash is taken from the final canonical text, so in sanitized mode it reflects
            // the sanitized tree.
            string yaml = yamlSerializer.SerializeCanonical(specification);

            return new ActionFlowDecompilationResult
            {
                Specification = specification,
                CanonicalYaml = yaml,
                SemanticHash = yamlSerializer.ComputeSemanticHash(yaml),
                Mode = options.Mode
            };
        }
        catch (Exception exception)
        {
            LogFailure(
                "DecompileAction",
                action: action,
                exception: exception);
            throw;
        }
    }

    /// <summary>
    /// Exports the action as editable YAML, compiles that YAML into new actions, exports those
    /// again, and compares the two YAML texts ordinally.
    /// </summary>
    public ActionFlowSemanticRoundTripResult VerifySemanticRoundTrip(
        IAction action,
        ActionCompactSpecificationScope scope = ActionCompactSpecificationScope.SolutionComponent)
    {
        ActionFlowDecompilationResult original = Decompile(
            action,
            new ActionFlowDecompileOptions
            {
                Scope = scope,
                Mode = ActionFlowExportMode.Editable
            });

        // Exceptions from either export or from the compile are logged inside those calls and
        // propagate out of this method; only a non-equivalent result is logged here.
        ActionFlowCompilationResult recompiled = Compile(original.CanonicalYaml);

        ActionFlowDecompilationResult secondPass = Decompile(
            recompiled.Action,
            new ActionFlowDecompileOptions
            {
                Scope = scope,
                Mode = ActionFlowExportMode.Editable
            });

        // Equivalence is plain ordinal text equality, so any difference in canonical output,
        // including ordering, counts as a mismatch; the hash reported comes from the first export
        // only.
        ActionFlowSemanticRoundTripResult result = new()
        {
            IsEquivalent = string.Equals(
                original.CanonicalYaml,
                secondPass.CanonicalYaml,
                StringComparison.Ordinal),
            OriginalCanonicalYaml = original.CanonicalYaml,
            RecompiledCanonicalYaml = secondPass.CanonicalYaml,
            SemanticHash = original.SemanticHash,
            RecompiledAction = recompiled.Action
        };

        if (!result.IsEquivalent)
        {
            // The flow remains usable, but the compile-to-YAML mapping reached
            // a different semantic fixed point.
            LogFailure(
                "VerifySemanticRoundTrip",
                action: action,
                failureMessage: "The action flow semantic round trip was not equivalent.",
                inputYaml: result.OriginalCanonicalYaml);
        }

        return result;
    }

    /// <summary>
    /// Shared tail of both Compile overloads: normalizes, builds the graph from the root at depth
    /// 0, propagates variables, validates, then serializes.
    /// </summary>
    private ActionFlowCompilationResult CompileWorkingSpecification(
        ActionCompactSpecification specification)
    {
        NormalizeSpecification(specification);

        // One compilation context is created per call; each node registers into the context it
        // receives, and its children get contexts made by CreateChild.
        IAction action = CompileNode(
            specification.Root,
            new ActionFlowCompilationContext(idGenerator),
            0);

        ((INodeGraph)action).SetChildPosition(100, 100);

        action.PassOnVariables(
            new List<ActionVariableMeta>(),
            new List<ActionVariableMeta>(),
            new List<ActionVariableMeta>());

        // Validation findings are collected, not thrown, so an invalid graph is still returned to
        // the caller.
        List<SilverActionResult> validationResults = action.ValidateAll();

        // Serialized only after CompileNode, because compiling fills missing output types into the
        // specification; the canonical YAML and hash therefore include those inferred types.
        string canonicalYaml = yamlSerializer.SerializeCanonical(specification);

        ActionFlowCompilationResult result = new()
        {
            Action = action,
            Specification = specification,
            CanonicalYaml = canonicalYaml,
            SemanticHash = yamlSerializer.ComputeSemanticHash(canonicalYaml),
            ValidationResults = validationResults,
            IsValid = IsValid(validationResults)
        };

        if (!result.IsValid)
        {
            // Compilation can be deliberately partial. Log the invalid result
            // without swallowing it or changing the public compiler contract.
            LogFailure(
                "CompileValidation",
                action: action,
                failureMessage: "The compiled action failed validation.",
                inputYaml: canonicalYaml,
                validationResults: validationResults);
        }

        return result;
    }

    /// <summary>
    /// Packs whatever details a call site has into one error context; arguments it does not pass
    /// stay null.
    /// </summary>
    private void LogFailure(
        string operation,
        IAction? action = null,
        Exception? exception = null,
        string? failureMessage = null,
        string? inputYaml = null,
        object? inputSpecification = null,
        IReadOnlyList<SilverActionResult>? validationResults = null)
    {
        errorLogger?.Log(new ActionFlowCompilerErrorContext
        {
            Operation = operation,
            Action = action,
            Exception = exception,
            FailureMessage = failureMessage,
            InputYaml = inputYaml,
            InputSpecification = inputSpecification,
            ValidationResults = validationResults
        });
    }

    /// <summary>
    /// Builds one action and, recursively, its next action and branches; each node is compiled
    /// before its children, which get a context derived from this node's outgoing variables.
    /// </summary>
    private IAction CompileNode(
        ActionCompactNodeSpecification specification,
        ActionFlowCompilationContext context,
        int depth)
    {
        if (depth > MaximumDepth)
        {
            throw new ActionFlowCompilationException(
                $"Action flow exceeds the maximum depth of {MaximumDepth}.");
        }

        // Lookup is by the node's declared type; a type with no converter stops the whole compile.
        if (!convertersByNodeType.TryGetValue(specification.Type, out IActionFlowNodeConverter? converter))
        {
            throw new ActionFlowCompilationException(
                $"No converter is registered for compact action type '{specification.Type}'.");
        }

        // Rejects nodes whose typed configuration is missing, doubled, or belongs to another type
        // before the converter sees them.
        EnsureMatchingConfiguration(specification);

        IAction action = converter.Compile(specification, context);
        // Whatever ID the converter set is overwritten, so every compiled action takes its ID from
        // the generator at this point.
        action.ActionId = idGenerator.NewId();
        action.Name = specification.Name;
        action.Description = specification.Description;

        // Registration comes before any descendant is compiled, so this name-to-ID pair is already
        // in the context when children are built.
        context.RegisterAction(action.Name, action.ActionId);

        // Outgoing variables must exist before CreateChild below, which reads both outgoing lists.
        BuildOutgoingVariables(specification, action, converter);

        ActionFlowCompilationContext childContext =
            context.CreateChild(action.OutgoingVariablesMeta, action.OutgoingCascadedVariablesMeta);

        // Next and every branch share the same child context and sit one level deeper.
        if (specification.Next is not null)
        {
            action.Action = CompileNode(specification.Next, childContext, depth + 1);
        }

        // Branch keys were trimmed, lowercased and sorted ordinally during normalization, so
        // converters receive them in that form and order.
        foreach (KeyValuePair<string, ActionCompactNodeSpecification> branch in specification.Branches)
        {
            converter.SetBranch(
                action,
                branch.Key,
                CompileNode(branch.Value, childContext, depth + 1));
        }

        return action;
    }

    /// <summary>
    /// Mirrors CompileNode: one specification node per action, with the next action and
    /// converter-reported branches visited depth-first.
    /// </summary>
    private ActionCompactNodeSpecification DecompileNode(
        IAction action,
        ISet<IAction> visited,
        int depth,
        ActionFlowDecompilationContext context)
    {
        if (depth > MaximumDepth)
        {
            throw new ActionFlowCompilationException(
                $"Action flow exceeds the maximum depth of {MaximumDepth}.");
        }

        // Set membership rejects cycles and also any action instance reached twice, such as two
        // branches that point to the same action.
        if (!visited.Add(action))
        {
            throw new ActionFlowCompilationException(
                "Action graph contains a cycle or reuses the same action instance.");
        }

        // Lookup uses the exact runtime type, so a subclass of a registered action type is not
        // matched unless it is listed itself.
        if (!convertersByActionType.TryGetValue(action.GetType(), out IActionFlowNodeConverter? converter))
        {
            throw new ActionFlowCompilationException(
                $"No compact converter is registered for Silver action type '{action.GetType().Name}'.");
        }

        // Only type, name and description are set here; the converter fills its own configuration
        // and outputs are added right after.
        ActionCompactNodeSpecification specification = new()
        {
            Type = converter.NodeType,
            Name = action.Name,
            Description = action.Description
        };

        converter.Decompile(action, specification, context);
        DecompileOutgoingVariables(action, specification, converter);

        if (action.Action is not null)
        {
            specification.Next = DecompileNode(action.Action, visited, depth + 1, context);
        }

        // Branches are sorted ordinally so the produced specification does not depend on the order
        // in which the converter returns them.
        foreach (KeyValuePair<string, IAction> branch in converter
            .GetBranches(action)
            .OrderBy(branch => branch.Key, StringComparer.Ordinal))
        {
            specification.Branches.Add(
                branch.Key,
                DecompileNode(branch.Value, visited, depth + 1, context));
        }

        return specification;
    }

    private static IEnumerable<IAction> EnumerateActions(IAction root)
    {
        Stack<IAction> stack = new();
        HashSet<IAction> visited = new();
        stack.Push(root);

        while (stack.Count > 0)
        {
            IAction current = stack.Pop();
            if (!visited.Add(current))
            {
                continue;
            }

            yield return current;

            // SecondAction is pushed last, so it is popped and yielded before the next action.
            if (current.Action is not null)
            {
                stack.Push(current.Action);
            }

            if (current is IDoubleExitAction doubleExit && doubleExit.SecondAction is not null)
            {
                stack.Push(doubleExit.SecondAction);
            }
        }
    }

    /// <summary>
    /// Builds an ID-to-name map over the whole graph; actions with blank IDs are left out, and if
    /// two actions share an ID the one enumerated later wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildActionNamesById(IAction root)
    {
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        foreach (IAction action in EnumerateActions(root))
        {
            if (!string.IsNullOrWhiteSpace(action.ActionId))
            {
                names[action.ActionId] = action.Name;
            }
        }

        return names;
    }

    /// <summary>
    /// Turns each output declared on a specification node into an outgoing variable on the compiled
    /// action, matching it to one of the action's local variables by the converter's source key.
    /// </summary>
    private void BuildOutgoingVariables(
        ActionCompactNodeSpecification specification,
        IAction action,
        IActionFlowNodeConverter converter)
    {
        // Local variables the converter gives no key are dropped here, so they can never match an
        // output source.
        List<(ActionVariableMeta Variable, string? SourceKey)> sourceKeys = action
            .GetLocalVariables()
            .Select(variable => (Variable: variable, SourceKey: converter.GetSourceKey(action, variable)))
            .Where(item => !string.IsNullOrWhiteSpace(item.SourceKey))
            .ToList();

        foreach (ActionCompactOutputSpecification output in specification.Outputs)
        {
            List<(ActionVariableMeta Variable, string? SourceKey)> matches = sourceKeys
                .Where(item => string.Equals(
                        item.SourceKey,
                        output.Source,
                        StringComparison.Ordinal))
                .ToList();

            // Ambiguous sources are rejected; two locals both keyed 'result' make an output with
            // source 'result' throw.
            if (matches.Count > 1)
            {
                throw new ActionFlowCompilationException(
                    $"Output source '{output.Source}' on action '{specification.Name}' " +
                    $"resolved to {matches.Count} local variables.");
            }

            // With no keyed match the converter may create a source itself; a null from it means
            // the source names nothing on this action.
            ActionVariableMeta? sourceVariable = matches.Count == 1
                ? matches[0].Variable
                : converter.CreateOutputSource(action, output);

            if (sourceVariable is null)
            {
                throw new ActionFlowCompilationException(
                    $"Output source '{output.Source}' on action '{specification.Name}' " +
                    $"does not identify a local result.");
            }

            ActionVariableTypes sourceType = sourceVariable.Type
                ?? throw new ActionFlowCompilationException(
                    "Output source '" + output.Source + "' has no variable type.");

            // A missing output type is filled from the source and written back into the
            // specification; a declared type that differs from the source's type throws.
            output.Type ??= sourceType;
            if (output.Type != sourceType)
            {
                throw new ActionFlowCompilationException(
                    $"Output alias '{output.Alias}' declares type '{output.Type}', " +
                    $"but source '{output.Source}' produces '{sourceType}'.");
            }

            // Input parameters keep their existing parameter ID so the outgoing variable stays
            // tied to that parameter; any other source gets a new one.
            ActionVariableMeta outgoing = CloneOutgoingVariable(
                action,
                sourceVariable,
                output,
                IsInputParameter(action, sourceVariable.ParameterId)
                    ? sourceVariable.ParameterId
                    : idGenerator.NewId());

            // Scope None was turned into Cascaded during normalization, so only a value outside
            // both handled scopes reaches the default case.
            switch (output.Scope)
            {
                case ActionCompactOutputScope.Parameter:
                    action.OutgoingVariablesMeta.Add(outgoing);
                    break;
                case ActionCompactOutputScope.Cascaded:
                    action.OutgoingCascadedVariablesMeta.Add(outgoing);
                    break;
                default:
                    throw new ActionFlowCompilationException(
                        "Output alias '" + output.Alias + "' requires parameter or cascaded scope.");
            }
        }
    }

    /// <summary>
    /// Copies the source variable's settings into a new outgoing variable renamed to the alias,
    /// with its identity fields tied to this action.
    /// </summary>
    private ActionVariableMeta CloneOutgoingVariable(
        IAction action,
        ActionVariableMeta source,
        ActionCompactOutputSpecification output,
        string parameterId)
    {
        // The ID is a fresh generator ID, a pipe, then the owning action's ID; the type comes from
        // the output, already reconciled with the source.
        return new ActionVariableMeta
        {
            CanEditName = source.CanEditName,
            ID = idGenerator.NewId() + "|" + action.ActionId,
            IsRequired = source.IsRequired,
            ParseMode = source.ParseMode,
            Name = output.Alias,
            Description = source.Description,
            LocalName = source.LocalName,
            SourceAction = action.DisplayName + ":" + action.Name,
            Type = output.Type,
            AccessType = output.Scope == ActionCompactOutputScope.Parameter
                ? ActionVariableAccessType.Parameter
                : ActionVariableAccessType.Cascaded,
            BusinessEntityValue = source.BusinessEntityValue,
            BusinessEntityName = source.BusinessEntityName,
            Source = source.Source,
            Variable = source.Variable,
            LookupName = source.LookupName,
            FileType = source.FileType,
            RequiresType = source.RequiresType,
            SourceActionId = action.ActionId,
            ParameterId = parameterId,
            ParseValue = source.ParseValue,
            MainValue = source.MainValue,
            ParserDataTableDataRowType = source.ParserDataTableDataRowType,
            ParserDataTableOperationType = source.ParserDataTableOperationType
        };
    }

    /// <summary>
    /// True only for an InputAction that has a parameter with this exact ID; a null ID matches only
    /// a parameter whose ID is also null.
    /// </summary>
    private static bool IsInputParameter(IAction action, string? parameterId)
    {
        return action is InputAction input &&
            input.InputParameters.Any(parameter => parameter.Id == parameterId);
    }

    /// <summary>
    /// Reverse of BuildOutgoingVariables: every outgoing variable becomes an output entry keyed by
    /// the converter's source key, parameter-scoped list first.
    /// </summary>
    private static void DecompileOutgoingVariables(
        IAction action,
        ActionCompactNodeSpecification specification,
        IActionFlowNodeConverter converter)
    {
        foreach (ActionVariableMeta output in action.OutgoingVariablesMeta)
        {
            specification.Outputs.Add(
                CreateOutputSpecification(action, output, converter, ActionCompactOutputScope.Parameter));
        }

        foreach (ActionVariableMeta output in action.OutgoingCascadedVariablesMeta)
        {
            specification.Outputs.Add(
                CreateOutputSpecification(action, output, converter, ActionCompactOutputScope.Cascaded));
        }

        // Uses the same scope, alias, source ordering as NormalizeNode, so both directions list
        // outputs identically.
        specification.Outputs = specification.Outputs
            .OrderBy(output => output.Scope)
            .ThenBy(output => output.Alias, StringComparer.Ordinal)
            .ThenBy(output => output.Source, StringComparer.Ordinal)
            .ToList();
    }

    private static ActionCompactOutputSpecification CreateOutputSpecification(
        IAction action,
        ActionVariableMeta output,
        IActionFlowNodeConverter converter,
        ActionCompactOutputScope scope)
    {
        // NormalizeNode rejects an output without a source when compiling, so an outgoing variable
        // that cannot be keyed fails here already.
        string? source = converter.GetSourceKey(action, output);
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ActionFlowCompilationException(
                $"Outgoing alias '{output.Name}' on action '{action.Name}' " +
                $"cannot be mapped to a semantic source.");
        }

        return new ActionCompactOutputSpecification
        {
            Source = source,
            Alias = output.Name,
            Type = output.Type,
            Scope = scope
        };
    }

    /// <summary>
    /// Checks the header fields, then normalizes and checks every node in place; it throws on the
    /// first problem and can leave the tree partly normalized.
    /// </summary>
    private static void NormalizeSpecification(ActionCompactSpecification specification)
    {
        if (specification is null)
        {
            throw new ActionFlowCompilationException("Action compact specification is required.");
        }

        if (specification.Version != 1)
        {
            throw new ActionFlowCompilationException(
                $"Unsupported action compact specification version '{specification.Version}'.");
        }

        if (specification.Scope == ActionCompactSpecificationScope.None)
        {
            throw new ActionFlowCompilationException("Action compact specification scope is required.");
        }

        if (specification.Root is null)
        {
            throw new ActionFlowCompilationException("Action compact specification requires a root action.");
        }

        // Visited nodes, collected names and the running count are shared across the whole
        // recursive walk.
        HashSet<ActionCompactNodeSpecification> visited = new();
        HashSet<string> names = new(StringComparer.Ordinal);
        int nodeCount = 0;

        NormalizeNode(
            specification.Root,
            visited,
            names,
            ref nodeCount,
            depth: 0);

        // A published user action at the root must have a next action; branches alone do not
        // satisfy this check.
        if (specification.Root.Type == ActionCompactNodeType.User &&
            specification.Root.User?.Published == true &&
            specification.Root.Next is null)
        {
            throw new ActionFlowCompilationException(
                "Published user action '" + specification.Root.Name + "' requires an executable child action.");
        }
    }

    private static void NormalizeNode(
        ActionCompactNodeSpecification node,
        ISet<ActionCompactNodeSpecification> visited,
        ISet<string> names,
        ref int nodeCount,
        int depth)
    {
        if (node is null)
        {
            throw new ActionFlowCompilationException("Action node cannot be null.");
        }

        // Reuse is rejected even without a cycle, matching the check on live actions.
        if (!visited.Add(node))
        {
            throw new ActionFlowCompilationException(
                "Compact action graph contains a cycle or reused node.");
        }

        // Counted after the reuse check, so only distinct nodes count toward the 512 limit.
        nodeCount++;
        if (nodeCount > MaximumNodes)
        {
            throw new ActionFlowCompilationException(
                $"Action flow exceeds the maximum of {MaximumNodes} nodes.");
        }

        if (depth > MaximumDepth)
        {
            throw new ActionFlowCompilationException(
                $"Action flow exceeds the maximum depth of {MaximumDepth}.");
        }

        if (node.Type == ActionCompactNodeType.None)
        {
            throw new ActionFlowCompilationException("Action node type is required.");
        }

        // Removes every space, not just outer ones, so ' My Action ' becomes 'MyAction'; Trim then
        // only strips other whitespace such as tabs or line breaks at the ends.
        node.Name = node.Name?.Replace(" ", "").Trim();
        if (string.IsNullOrWhiteSpace(node.Name))
        {
            throw new ActionFlowCompilationException(
                $"Action node of type '{node.Type}' requires a name.");
        }

        names.Add(node.Name);
        NormalizeAiSummary(node);

        node.Outputs ??= new List<ActionCompactOutputSpecification>();
        foreach (ActionCompactOutputSpecification output in node.Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Source))
            {
                throw new ActionFlowCompilationException(
                    "Action '" + node.Name + "' contains an output without a source.");
            }

            // A blank alias defaults to the source; an output with source 'result' and no alias is
            // exposed as 'result'.
            output.Alias = string.IsNullOrWhiteSpace(output.Alias)
                ? output.Source
                : output.Alias.Trim();

            // Unscoped outputs become cascaded.
            if (output.Scope == ActionCompactOutputScope.None)
            {
                output.Scope = ActionCompactOutputScope.Cascaded;
            }
        }

        // Ordering by scope, then alias, then source, all ordinal, keeps serialized output order
        // stable whatever order the input used.
        node.Outputs = node.Outputs
            .OrderBy(output => output.Scope)
            .ThenBy(output => output.Alias, StringComparer.Ordinal)
            .ThenBy(output => output.Source, StringComparer.Ordinal)
            .ToList();

        // A null branch map is treated as empty.
        node.Branches ??= new SortedDictionary<string, ActionCompactNodeSpecification>(StringComparer.Ordinal);
        SortedDictionary<string, ActionCompactNodeSpecification> branches = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, ActionCompactNodeSpecification> branch in node.Branches)
        {
            // Keys are trimmed and lowercased invariantly, so ' Yes ' becomes 'yes', and 'YES'
            // next to 'yes' collide and throw as duplicates.
            string? branchName = branch.Key?.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(branchName))
            {
                throw new ActionFlowCompilationException(
                    "Action '" + node.Name + "' contains an unnamed branch.");
            }

            if (!branches.TryAdd(branchName, branch.Value))
            {
                throw new ActionFlowCompilationException(
                    $"Action '{node.Name}' contains duplicate branch '{branchName}'.");
            }
        }

        // The replacement is an ordinal SortedDictionary, so later iteration over branches, here
        // and in CompileNode, runs in key order.
        node.Branches = branches;

        // Next is walked before branches, so node counting and limit errors follow that order.
        if (node.Next is not null)
        {
            NormalizeNode(node.Next, visited, names, ref nodeCount, depth + 1);
        }

        foreach (ActionCompactNodeSpecification branch in node.Branches.Values)
        {
            NormalizeNode(branch, visited, names, ref nodeCount, depth + 1);
        }
    }

    /// <summary>
    /// Whitespace-only summaries become null so they are treated the same as absent ones.
    /// </summary>
    private static void NormalizeAiSummary(ActionCompactNodeSpecification node)
    {
        if (node.User is not null && string.IsNullOrWhiteSpace(node.User.AiSummary))
        {
            node.User.AiSummary = null;
        }

        if (node.Event is not null && string.IsNullOrWhiteSpace(node.Event.AiSummary))
        {
            node.Event.AiSummary = null;
        }

        if (node.Method is not null && string.IsNullOrWhiteSpace(node.Method.AiSummary))
        {
            node.Method.AiSummary = null;
        }

        if (node.Background is not null && string.IsNullOrWhiteSpace(node.Background.AiSummary))
        {
            node.Background.AiSummary = null;
        }
    }

    /// <summary>
    /// A node must carry exactly one typed configuration, and it must be the one named by its Type.
    /// </summary>
    private static void EnsureMatchingConfiguration(ActionCompactNodeSpecification specification)
    {
        object?[] configurations =
        [
            specification.User,
            specification.Event,
            specification.Method,
            specification.Background,
            specification.Input,
            specification.SetVariable,
            specification.If,
            specification.WhileLoop,
            specification.Loop,
            specification.BreakLoop,
            specification.ContinueLoop,
            specification.Alert,
            specification.Confirm,
            specification.MethodCaller,
            specification.Return,
            specification.GetEntity,
            specification.GetEntityList,
            specification.GetLookup,
            specification.CreateEntity,
            specification.UpdateEntity,
            specification.UpdateEntityList,
            specification.UpdateEntityForm,
            specification.DeleteEntity,
            specification.DeleteEntityList,
            specification.CreateEntityForm,
            specification.LoadFile,
            specification.SaveFile,
            specification.Download,
            specification.DataParser,
            specification.Convertor,
            specification.Export,
            specification.Toast,
            specification.Navigation,
            specification.Delay,
            specification.Reload,
            specification.Loading,
            specification.SendMail,
            specification.Refresh,
            specification.WebService
        ];

        // A node with both If and Alert set counts two populated and throws, whatever its type.
        int populated = configurations.Count(configuration => configuration is not null);
        if (populated != 1)
        {
            throw new ActionFlowCompilationException(
                "Action '" + specification.Name + "' must contain exactly one typed configuration.");
        }

        // Reached only with exactly one configuration set, so this checks it is the right one;
        // Type Alert with only If set throws, and a type with no arm falls to false.
        bool matchesType = specification.Type switch
        {
            ActionCompactNodeType.User => specification.User is not null,
            ActionCompactNodeType.Event => specification.Event is not null,
            ActionCompactNodeType.Method => specification.Method is not null,
            ActionCompactNodeType.Background => specification.Background is not null,
            ActionCompactNodeType.Input => specification.Input is not null,
            ActionCompactNodeType.SetVariable => specification.SetVariable is not null,
            ActionCompactNodeType.If => specification.If is not null,
            ActionCompactNodeType.WhileLoop => specification.WhileLoop is not null,
            ActionCompactNodeType.Loop => specification.Loop is not null,
            ActionCompactNodeType.BreakLoop => specification.BreakLoop is not null,
            ActionCompactNodeType.ContinueLoop => specification.ContinueLoop is not null,
            ActionCompactNodeType.Alert => specification.Alert is not null,
            ActionCompactNodeType.Confirm => specification.Confirm is not null,
            ActionCompactNodeType.MethodCaller => specification.MethodCaller is not null,
            ActionCompactNodeType.Return => specification.Return is not null,
            ActionCompactNodeType.GetEntity => specification.GetEntity is not null,
            ActionCompactNodeType.GetEntityList => specification.GetEntityList is not null,
            ActionCompactNodeType.GetLookup => specification.GetLookup is not null,
            ActionCompactNodeType.CreateEntity => specification.CreateEntity is not null,
            ActionCompactNodeType.UpdateEntity => specification.UpdateEntity is not null,
            ActionCompactNodeType.UpdateEntityList => specification.UpdateEntityList is not null,
            ActionCompactNodeType.UpdateEntityForm => specification.UpdateEntityForm is not null,
            ActionCompactNodeType.DeleteEntity => specification.DeleteEntity is not null,
            ActionCompactNodeType.DeleteEntityList => specification.DeleteEntityList is not null,
            ActionCompactNodeType.CreateEntityForm => specification.CreateEntityForm is not null,
            ActionCompactNodeType.LoadFile => specification.LoadFile is not null,
            ActionCompactNodeType.SaveFile => specification.SaveFile is not null,
            ActionCompactNodeType.Download => specification.Download is not null,
            ActionCompactNodeType.DataParser => specification.DataParser is not null,
            ActionCompactNodeType.Convertor => specification.Convertor is not null,
            ActionCompactNodeType.Export => specification.Export is not null,
            ActionCompactNodeType.Toast => specification.Toast is not null,
            ActionCompactNodeType.Navigation => specification.Navigation is not null,
            ActionCompactNodeType.Delay => specification.Delay is not null,
            ActionCompactNodeType.Reload => specification.Reload is not null,
            ActionCompactNodeType.Loading => specification.Loading is not null,
            ActionCompactNodeType.SendMail => specification.SendMail is not null,
            ActionCompactNodeType.Refresh => specification.Refresh is not null,
            ActionCompactNodeType.WebService => specification.WebService is not null,
            _ => false
        };

        if (!matchesType)
        {
            throw new ActionFlowCompilationException(
                $"Action '{specification.Name}' configuration does not match type " +
                $"'{specification.Type}'.");
        }
    }

    /// <summary>
    /// Valid when no result is an Error and every listed error is a warning; an empty result list
    /// counts as valid.
    /// </summary>
    private static bool IsValid(IReadOnlyList<SilverActionResult> results)
    {
        return results.All(result =>
            result.Result != SilverActionResult.SilverActionsResults.Error &&
            result.Errors.All(error => error.ErrorType == ErrorType.Warning));
    }

    /// <summary>
    /// Indexes converters by a key taken from each converter and throws on the first duplicate key.
    /// </summary>
    private static IReadOnlyDictionary<TKey, IActionFlowNodeConverter> CreateUniqueDictionary<TKey>(
        IEnumerable<IActionFlowNodeConverter> converters,
        Func<IActionFlowNodeConverter, TKey> keySelector,
        string keyDescription) where TKey : notnull
    {
        Dictionary<TKey, IActionFlowNodeConverter> dictionary = new();
        foreach (IActionFlowNodeConverter converter in converters)
        {
            TKey key = keySelector(converter);
            if (!dictionary.TryAdd(key, converter))
            {
                throw new ActionFlowCompilationException(
                    $"More than one action-flow converter is registered for {keyDescription} '{key}'.");
            }
        }

        return dictionary;
    }

    /// <summary>
    /// Same as the overload above but for items that carry their own converter, used to index
    /// converters by each action type they declare.
    /// </summary>
    private static IReadOnlyDictionary<TKey, IActionFlowNodeConverter> CreateUniqueDictionary<TItem, TKey>(
        IEnumerable<TItem> items,
        Func<TItem, TKey> keySelector,
        Func<TItem, IActionFlowNodeConverter> converterSelector,
        string keyDescription) where TKey : notnull
    {
        Dictionary<TKey, IActionFlowNodeConverter> dictionary = new();
        foreach (TItem item in items)
        {
            TKey key = keySelector(item);
            if (!dictionary.TryAdd(key, converterSelector(item)))
            {
                throw new ActionFlowCompilationException(
                    $"More than one action-flow converter is registered for {keyDescription} '{key}'.");
            }
        }

        return dictionary;
    }

    /// <summary>
    /// Pairs one declared action type with its converter for the per-type index.
    /// </summary>
    private sealed record ActionTypeConverter(
        Type ActionType,
        IActionFlowNodeConverter Converter);
}
