/*
 * Submits an action asynchronously, with optional cancellation, for data collection.
 */
using Silver.Models.Actions;

namespace Silver.Services.ActionFlow;

public interface IActionFlowDataCollectionService
{
    Task SubmitAsync(IAction action, CancellationToken cancellationToken = default);
}
