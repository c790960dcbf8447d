/*
 * Sanitizes a compact specification in place, since Sanitize returns nothing.
 */
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow;

public interface IActionFlowTrainingSanitizer
{
    void Sanitize(ActionCompactSpecification specification);
}
