using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Silver.BusinessControllers;
using Silver.Models.Actions;

namespace Silver.Services;

/// <summary>
/// Tracks queued and running action handlers per user. The callbacks are plain delegate properties,
/// not events, so assigning one replaces the previous handler.
/// </summary>
public interface IActionQueueService
{
    /// <summary>
    /// Cancels running actions
    /// </summary>
    Task CancelAction(ActionHandler actionHandler);

    /// <summary>
    /// Cleans all completed tasks, even if they did not get cleared for some reason
    /// </summary>
    Task CleanCompletedTasks();

    /// <summary>
    /// Gets active actions for current user
    /// </summary>
    Task<List<ActionHandler>> GetUsersActiveActions(SilverUserSession userSession, string actionId = null, string entityId = null);

    /// <summary>
    /// Marks user action as completed.
    /// </summary>
    /// <param name="userSession">Current user session.</param>
    /// <param name="actionHandler">User action handler.</param>
    Task ActionEnded(SilverUserSession userSession, ActionHandler actionHandler);

    /// <summary>
    /// Starts action and asigns id.
    /// </summary>
    /// <param name="userSession">Current user session.</param>
    /// <param name="actionHandler">User action handler.</param>
    Task StartAction(SilverUserSession userSession, ActionHandler actionHandler);

    /// <summary>
    /// User background actions/user debounce actions dictionary
    /// </summary>
    Dictionary<string, List<ActionHandler>> InQueueActions { get; set; }

    /// <summary>
    /// Called when action completes
    /// </summary>
    Action<ActionHandler> OnActionHandlerCompleted { get; set; }

    /// <summary>
    /// Called when action starts
    /// </summary>
    Action<ActionHandler> OnActionHandlerStarted{ get; set; }

    /// <summary>
    /// Called when debounce action ends
    /// </summary>
    Action<string> OnUserDebounceCompletion { get; set; }

    /// <summary>
    /// Settable list of cached return actions, so callers can replace it whole.
    /// </summary>
    List<CachedReturnAction> CachedReturnActions { get; set; }
}
