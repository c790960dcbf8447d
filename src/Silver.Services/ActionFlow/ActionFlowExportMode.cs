/*
 * Selects between an editable export and a sanitized training export.
 */
namespace Silver.Services.ActionFlow;

public enum ActionFlowExportMode
{
    Editable,
    SanitizedTraining
}
