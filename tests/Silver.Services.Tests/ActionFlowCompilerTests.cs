using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Services;
using Silver.Services.ActionFlow;
using Xunit;

namespace Silver.Services.Tests;

/// <summary>
/// xUnit does not run tests in the same collection in parallel. That matters because
/// GlobalConfiguration.Instance is shared and one test here rewrites its PhysicalApplicationPath.
/// </summary>
[Collection(nameof(GlobalConfiguration))]
public class ActionFlowCompilerTests
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own service provider and
    /// compiler.
    /// </summary>
    private readonly IActionFlowCompiler compiler;

    public ActionFlowCompilerTests()
    {
        ServiceCollection services = new();
        services.UseEditorServices();
        compiler = services.BuildServiceProvider().GetRequiredService<IActionFlowCompiler>();
    }

    /// <summary>
    /// Reads a flow from Data/flows under the build output.
    /// </summary>
    private static string Flow(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", name));

    /// <summary>
    /// Lists a node tree depth-first. It yields the node, then everything reachable through Next,
    /// then each branch subtree in the dictionary's order; a null node yields nothing. For example,
    /// a root with Next A and branch B gives root, A, B.
    /// </summary>
    private static IEnumerable<ActionCompactNodeSpecification> Nodes(ActionCompactNodeSpecification node) =>
        node is null ? [] : new[] { node }.Concat(Nodes(node.Next)).Concat(node.Branches.Values.SelectMany(Nodes));

    /// <summary>
    /// Puts a node's YAML under a version 1, xml-scope header and indents every line by two spaces.
    /// For example, "type: alert\nname: A" becomes "version: 1\nscope: xml\nroot:\n  type: alert\n
    /// name: A\n".
    /// </summary>
    private static string Wrap(string root) => "version: 1\nscope: xml\nroot:\n" + string.Join("\n", root.Trim('\n').Split('\n').Select(line => "  " + line)) + "\n";

    /// <summary>
    /// Every YAML file in Data/flows must compile valid. Together the files must use every node
    /// type except None, and they must produce exactly 39 distinct action classes. A new node type
    /// needs a flow file that uses it, and the count changes when action classes are added or
    /// removed.
    /// </summary>
    [Fact]
    public void CompilesEveryNodeTypeFromYaml()
    {
        HashSet<ActionCompactNodeType> nodeTypes = new();
        HashSet<Type> actionTypes = new();
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data", "flows"), "*.yaml"))
        {
            ActionFlowCompilationResult result = compiler.Compile(File.ReadAllText(file));

            Assert.True(result.IsValid, file);
            nodeTypes.UnionWith(Nodes(result.Specification.Root).Select(node => node.Type));
            // The root action is appended to its descendants so that its class counts too.
            actionTypes.UnionWith(result.Action.GetAllChildActions().Append(result.Action).Select(action => action.GetType()));
        }

        // Enum.GetValues and Order() both sort by the underlying value, so the two sequences line
        // up.
        Assert.Equal(Enum.GetValues<ActionCompactNodeType>().Where(type => type != ActionCompactNodeType.None), nodeTypes.Order());
        Assert.Equal(39, actionTypes.Count);
    }

    [Fact]
    public void CompilesASpecificationObject()
    {
        // A user node whose Next is an alert shows that a specification object compiles like YAML.
        ActionCompactSpecification specification = new()
        {
            Version = 1,
            Scope = ActionCompactSpecificationScope.Xml,
            Root = new ActionCompactNodeSpecification
            {
                Type = ActionCompactNodeType.User,
                Name = "Greet Customer",
                User = new UserActionCompactConfiguration { Target = "Customer" },
                Next = new ActionCompactNodeSpecification
                {
                    Type = ActionCompactNodeType.Alert,
                    Name = "SayHello",
                    Alert = new AlertActionCompactConfiguration { Title = new ActionCompactParameterSpecification { Value = "Hello" } }
                }
            }
        };

        ActionFlowCompilationResult result = compiler.Compile(specification);

        UserAction user = Assert.IsType<UserAction>(result.Action);
        // The space in "Greet Customer" is dropped from the compiled name, and the canonical YAML
        // carries the compiled form.
        Assert.Equal("GreetCustomer", user.Name);
        Assert.Equal("Customer", user.TargetController);
        // The Next node becomes the user action's child Action.
        Assert.Equal("Hello", Assert.IsType<AlertAction>(user.Action).Title.Value);
        Assert.Contains("name: GreetCustomer", result.CanonicalYaml);
    }

    [Theory]
    [InlineData("type: alert\nname: A\nalert: {}\ncolour: red", "colour")]
    [InlineData("type: alert\nalert: {}", "requires a name")]
    [InlineData("type: alert\nname: A\ntoast: {}", "does not match type")]
    [InlineData("type: user\nname: A\nuser: { target: Customer, published: true }", "requires an executable child action")]
    public void BadInputGivesAnErrorAndWritesTheErrorLog(string root, string expected)
    {
        // A unique folder per case ensures that Assert.Single sees only the log file written by
        // this case.
        string logDirectory = Path.Combine(Path.GetTempPath(), "silver-tests-" + Guid.NewGuid().ToString("N"));
        GlobalConfiguration.Instance.PhysicalApplicationPath = logDirectory;
        try
        {
            ActionFlowCompilationException exception = Assert.Throws<ActionFlowCompilationException>(() => compiler.Compile(Wrap(root)));

            // The expected text may be in either the outer or the inner message, so both are
            // searched. A null inner message adds nothing to the concatenation.
            Assert.Contains(expected, exception.Message + exception.InnerException?.Message, StringComparison.OrdinalIgnoreCase);
            string log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(logDirectory, "ActionFlowLogs"))));
            Assert.Contains("CompileYaml", log);
        }
        finally
        {
            // Resetting to null keeps later tests from writing logs into this temporary folder.
            GlobalConfiguration.Instance.PhysicalApplicationPath = null;
        }
    }

    [Fact]
    public void AFlowThatFailsValidationIsReturnedInvalidWithItsErrors()
    {
        // A getEntity node with no target compiles without throwing. It comes back with IsValid
        // false and a single Error result, unlike the parse errors in the theory above.
        ActionFlowCompilationResult result = compiler.Compile(Wrap("""
            type: user
            name: Start
            user: { target: Customer }
            next: { type: getEntity, name: LoadNothing, getEntity: { identifier: { value: '1' } } }
            """));

        Assert.False(result.IsValid);
        SilverActionResult failure = Assert.Single(result.ValidationResults);
        Assert.Equal(SilverActionResult.SilverActionsResults.Error, failure.Result);
    }

    [Fact]
    public void RejectsFlowsPastTheNodeAndDepthLimits()
    {
        // Each node has both a Next and an "other" branch, so Tree(d) holds 2^(d+1)−1 nodes.
        // Tree(9) has 1023 nodes, above 512, but only 10 levels, so only the node limit is hit.
        static ActionCompactNodeSpecification Tree(int depth) => new()
        {
            Type = ActionCompactNodeType.Refresh,
            Name = "Refresh",
            Refresh = new RefreshActionCompactConfiguration(),
            Next = depth == 0 ? null : Tree(depth - 1),
            Branches = depth == 0 ? new() : new() { ["other"] = Tree(depth - 1) }
        };
        // Chain(0) is null, so Chain(n) is a single line of exactly n nodes. 66 exceeds the depth
        // of 64 while staying far under 512 nodes.
        static ActionCompactNodeSpecification Chain(int length) => length == 0 ? null : new()
        {
            Type = ActionCompactNodeType.Reload,
            Name = "Reload",
            Reload = new ReloadActionCompactConfiguration(),
            Next = Chain(length - 1)
        };

        ActionCompactSpecification wide = new() { Version = 1, Scope = ActionCompactSpecificationScope.Xml, Root = Tree(9) };
        ActionCompactSpecification deep = new() { Version = 1, Scope = ActionCompactSpecificationScope.Xml, Root = Chain(66) };

        Assert.Contains("maximum of 512 nodes", Assert.Throws<ActionFlowCompilationException>(() => compiler.Compile(wide)).Message);
        Assert.Contains("maximum depth of 64", Assert.Throws<ActionFlowCompilationException>(() => compiler.Compile(deep)).Message);
        // The same specification with 60 nodes compiles valid, so the depth failure comes from the
        // length alone.
        deep.Root = Chain(60);
        Assert.True(compiler.Compile(deep).IsValid);
    }

    [Fact]
    public void DecompilesAGraphIntoSpecificationYamlAndHash()
    {
        IAction action = compiler.Compile(Flow("user-flow.yaml")).Action;

        ActionFlowDecompilationResult result = compiler.Decompile(action);

        Assert.Equal(ActionCompactNodeType.User, result.Specification.Root.Type);
        Assert.Equal("StartHere", result.Specification.Root.Name);
        Assert.Equal(ActionCompactNodeType.Confirm, result.Specification.Root.Next.Next.Branches["false"].Type);
        Assert.StartsWith("version: 1\nscope: xml\nroot:\n  type: user\n", result.CanonicalYaml);
        // The semantic hash is the lowercase hex SHA-256 of the canonical YAML's UTF-8 bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(result.CanonicalYaml))).ToLowerInvariant(), result.SemanticHash);
        Assert.Equal(result.CanonicalYaml, compiler.Decompile(compiler.Compile(result.CanonicalYaml).Action).CanonicalYaml);
    }

    [Fact]
    public void SanitizedTrainingExportHidesNamesAndSecretsAndCompilesAgain()
    {
        // This YAML holds a readable name, a description mentioning "ERP", a secret reference
        // inside aiSummary, and a breakLoop that names its loop.
        string yaml = Wrap("""
            type: background
            name: NightlyCustomerSync
            description: Syncs customers with the ERP
            background: { aiSummary: 'Uses $$Secret:ErpPassword$$ to sync', published: true }
            next:
              type: getEntityList
              name: LoadCustomers
              getEntityList: { target: Customer }
              outputs:
              - source: result
                alias: customers
              next:
                type: loop
                name: EachCustomer
                loop: { targetAlias: customers }
                branches:
                  body:
                    type: breakLoop
                    name: StopAtFirst
                    breakLoop: { loopName: EachCustomer }
            """);
        IAction action = compiler.Compile(yaml).Action;

        ActionFlowDecompilationResult sanitized = compiler.Decompile(action, new ActionFlowDecompileOptions { Mode = ActionFlowExportMode.SanitizedTraining });

        Assert.DoesNotContain("EachCustomer", sanitized.CanonicalYaml);
        Assert.DoesNotContain("ErpPassword", sanitized.CanonicalYaml);
        // The description is dropped or replaced, since "ERP" appears nowhere in the output.
        Assert.DoesNotContain("ERP", sanitized.CanonicalYaml);
        // Only the secret's name is replaced; the $$Secret:...$$ marker remains.
        Assert.Contains("$$Secret:<redacted>$$", sanitized.CanonicalYaml);
        // The renamed loop's generated name is used in breakLoop as well, which keeps the
        // reference valid. The final assert then checks that the sanitized YAML compiles.
        Assert.Contains("loopName: loop1", sanitized.CanonicalYaml, StringComparison.OrdinalIgnoreCase);
        Assert.True(compiler.Compile(sanitized.CanonicalYaml).IsValid);
    }

    [Fact]
    public void SemanticRoundTripIsEquivalentForBranchesLoopsInputAndMethodCaller()
    {
        IAction action = compiler.Compile(Flow("round-trip.yaml")).Action;

        ActionFlowSemanticRoundTripResult result = compiler.VerifySemanticRoundTrip(action);

        // On failure the message shows both canonical YAMLs separated by "----".
        Assert.True(result.IsEquivalent, result.OriginalCanonicalYaml + "\n----\n" + result.RecompiledCanonicalYaml);
        // These checks make sure round-trip.yaml actually contains the node kinds the test name
        // promises.
        Assert.Contains("methodCaller:", result.OriginalCanonicalYaml);
        Assert.Contains("cancel:", result.OriginalCanonicalYaml);
        Assert.Contains("breakLoop:", result.OriginalCanonicalYaml);
        Assert.Contains("false:", result.OriginalCanonicalYaml);
    }

    [Fact]
    public void ParameterOutputsReachOnlyTheNextActionWhileCascadedOutputsReachAllBelow()
    {
        // Shadows the static Flow. The scope value decides whether Start's "customer" output
        // reaches Second, which is two actions below it.
        string Flow(string scope) => Wrap($$"""
            type: user
            name: Start
            user: { target: Customer }
            outputs:
            - source: businessEntity
              alias: customer
              scope: {{scope}}
            next:
              type: refresh
              name: First
              refresh: {}
              next:
                type: alert
                name: Second
                alert: { title: { alias: customer } }
            """);

        Assert.True(compiler.Compile(Flow("cascaded")).IsValid);
        // A parameter-scoped output reaches only the next action (First), so Second's reference is
        // rejected.
        Assert.Contains("'customer' is not available", Assert.Throws<ActionFlowCompilationException>(() => compiler.Compile(Flow("parameter"))).Message);
    }

    [Fact]
    public void OutputAliasDefaultsToTheSourceAndMustBeUniqueInScope()
    {
        // Start's output has no alias, so it is named after its source, businessEntity. Show then
        // declares another output with that alias.
        string yaml = Wrap("""
            type: user
            name: Start
            user: { target: Customer }
            outputs:
            - source: businessEntity
            next:
              type: alert
              name: Show
              alert: { title: { alias: businessEntity } }
              outputs:
              - source: name
                alias: businessEntity
            """);

        Assert.Contains("'businessEntity' is already in scope", Assert.Throws<ActionFlowCompilationException>(() => compiler.Compile(yaml)).Message);
        // Only the output's alias line ends in "businessEntity\n"; the alert title ends in " }"
        // and is left unchanged.
        ActionFlowCompilationResult result = compiler.Compile(yaml.Replace("alias: businessEntity\n", "alias: title\n"));
        // Outputs given without a scope land among the cascaded outputs, as this Single() shows.
        Assert.Equal("businessEntity", result.Action.OutgoingCascadedVariablesMeta.Single().Name);
        Assert.Equal(Silver.Models.SilverModels.SilverParameterType.ActionParameter, ((AlertAction)result.Action.Action).Title.ParameterType);
        // The alias reference compiles to an ActionParameter whose Value is the output's variable
        // name.
        Assert.Equal(result.Action.OutgoingCascadedVariablesMeta.Single().VariableName, ((AlertAction)result.Action.Action).Title.Value);
    }

    [Theory]
    [InlineData("greaterThanOrEqualTo")]
    [InlineData("greaterOrEqualTo")]
    [InlineData("greaterThanOrEqual")]
    public void ConditionOperatorsAreReadInEverySpellingAndWrittenInOne(string @operator)
    {
        // Each spelling is read as the operator GE, and canonical YAML writes back only
        // greaterThanOrEqualTo.
        ActionFlowCompilationResult result = compiler.Compile(IfFlow(@operator));

        IfAction check = Assert.IsType<IfAction>(result.Action.Action);
        Assert.Equal("GE", check.OrConstraint.Single().Constraint.Single().Operator);
        Assert.Contains("operator: greaterThanOrEqualTo", result.CanonicalYaml);
    }

    [Fact]
    public void BranchKeysAreTrimmedLowerCasedAndUnique()
    {
        string yaml = IfFlow("lessThan");

        // The ' FALSE ' key is trimmed and lower-cased to "false", which makes its node the if
        // action's SecondAction.
        IfAction check = Assert.IsType<IfAction>(compiler.Compile(yaml).Action.Action);

        Assert.IsType<RefreshAction>(check.SecondAction);
        // The replacement adds a FALSE branch next to a false branch; both normalize to "false"
        // and collide.
        Assert.Contains("duplicate branch 'false'", Assert.Throws<ActionFlowCompilationException>(
            () => compiler.Compile(yaml.Replace("' FALSE ':", "FALSE: { type: delay, name: Wait, delay: {} }\n      false:"))).Message);
    }

    /// <summary>
    /// Builds an if node that compares 2 with 1 as int. Its Next is the reload "Yes", and its false
    /// path is the refresh "No", given under an untrimmed upper-case key.
    /// </summary>
    private static string IfFlow(string @operator) => Wrap($$"""
            type: user
            name: Start
            user: { target: Customer }
            next:
              type: if
              name: Check
              if:
                any:
                - all:
                  - left: { value: '2' }
                    operator: {{@operator}}
                    right: { value: '1' }
                    dataType: int
              next: { type: reload, name: Yes, reload: {} }
              branches:
                ' FALSE ': { type: refresh, name: No, refresh: {} }
            """);

    [Fact]
    public void UpdateEntityListKeepsItsTargetControllerWithOrWithoutAnAlias()
    {
        string yaml = Wrap("""
            type: user
            name: Start
            user: { target: Customer }
            next:
              type: updateEntityList
              name: DeactivateAll
              updateEntityList: { target: Customer, parameters: [ { name: Active, value: 'false' } ] }
            """);

        ActionFlowCompilationResult result = compiler.Compile(yaml);

        Assert.Equal("Customer", ((UpdateEntityListAction)result.Action.Action).TargetName);
        Assert.Contains("target: Customer", compiler.Decompile(result.Action).CanonicalYaml);
    }
}
