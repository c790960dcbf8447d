using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow;

/// <summary>
/// Converts between compact specifications, given as yaml or as objects, and actions. The round
/// trip check defaults to the MainAndMethods scope when no scope is given.
/// </summary>
public interface IActionFlowCompiler
{
    /// <summary>
    /// Compiles a compact yaml specification into an action.
    /// </summary>
    /// <param name="yaml">The yaml to compile.</param>
    /// <returns>The compilation result.</returns>
    ActionFlowCompilationResult Compile(string yaml);

    /// <summary>
    /// Compiles a compact specification into an action.
    /// </summary>
    /// <param name="specification">The specification to compile.</param>
    /// <returns>The compilation result.</returns>
    ActionFlowCompilationResult Compile(ActionCompactSpecification specification);

    /// <summary>
    /// Decompiles an action into a compact specification.
    /// </summary>
    /// <param name="action">The action to decompile.</param>
    /// <param name="options">(Optional) The decompile options.</param>
    /// <returns>The decompilation result.</returns>
    ActionFlowDecompilationResult Decompile(IAction action, ActionFlowDecompileOptions? options = null);

    /// <summary>
    /// Verifies that an action survives a decompile and compile round trip.
    /// </summary>
    /// <param name="action">The action to verify.</param>
    /// <param name="scope">The scope of the semantic comparison.</param>
    /// <returns>The round trip result.</returns>
    ActionFlowSemanticRoundTripResult VerifySemanticRoundTrip(
        IAction action,
        ActionCompactSpecificationScope scope = ActionCompactSpecificationScope.MainAndMethods);
}
