/*
 * Produces a new string identifier on each call to NewId.
 */
namespace Silver.Services.ActionFlow;

public interface IActionFlowIdGenerator
{
    string NewId();
}
