/*
 * Init-only result records for compiling, converting back and semantic round-trips, plus the
 * default id generator, which returns a new GUID string on each call.
 */
using System.Collections.Generic;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow;

public sealed class ActionFlowCompilationResult
{
    public IAction Action { get; init; }

    public ActionCompactSpecification Specification { get; init; }

    public string CanonicalYaml { get; init; }

    public string SemanticHash { get; init; }

    public IReadOnlyList<SilverActionResult> ValidationResults { get; init; }

    public bool IsValid { get; init; }
}

public sealed class ActionFlowDecompilationResult
{
    public ActionCompactSpecification Specification { get; init; }

    public string CanonicalYaml { get; init; }

    public string SemanticHash { get; init; }

    public ActionFlowExportMode Mode { get; init; }
}

/// <summary>
/// Holds both canonical YAML texts with the equivalence flag and the recompiled action.
/// </summary>
public sealed class ActionFlowSemanticRoundTripResult
{
    public bool IsEquivalent { get; init; }

    public string OriginalCanonicalYaml { get; init; }

    public string RecompiledCanonicalYaml { get; init; }

    public string SemanticHash { get; init; }

    public IAction RecompiledAction { get; init; }
}

public sealed class GuidActionFlowIdGenerator : IActionFlowIdGenerator
{
    public string NewId()
    {
        // Uses Guid's default D format: 36 characters with hyphens.
        return System.Guid.NewGuid().ToString();
    }
}
