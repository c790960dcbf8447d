/*
 * Receives compiler error details, bundled in one context object, for logging.
 */
namespace Silver.Services.ActionFlow;

public interface IActionFlowCompilerErrorLogger
{
    void Log(ActionFlowCompilerErrorContext context);
}
