/*
 * Options for turning an action back into a specification; they default to Editable mode and Xml
 * scope.
 */
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow;

public sealed class ActionFlowDecompileOptions
{
    public ActionFlowExportMode Mode { get; set; } = ActionFlowExportMode.Editable;

    public ActionCompactSpecificationScope Scope { get; set; } = ActionCompactSpecificationScope.Xml;
}
