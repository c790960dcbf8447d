/*
 * Tracks each user's in-flight action handlers in a dictionary keyed by the session's current user
 * name, and raises callbacks when a handler starts or ends. StartAction registers a handler and
 * creates a one-shot 3-second debounce timer for the user on first use. ActionEnded removes the
 * handler and restarts that timer, so OnUserDebounceCompletion fires only after 3 quiet seconds.
 * StartAction must have run for a user before ActionEnded, which indexes the timer dictionary
 * directly. After every start or end, handlers flagged TaskCompleted are pruned and users left
 * with empty lists are dropped.
 */
using Silver.BusinessControllers;
using Silver.Models.Actions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Silver.Services
{
	public class ActionQueueService : IActionQueueService
	{
		public Dictionary<string, List<ActionHandler>> InQueueActions { get; set; }
		public List<CachedReturnAction> CachedReturnActions { get; set; } = new List<CachedReturnAction>();

		public Action<ActionHandler> OnActionHandlerStarted { get; set; }
		public Action<ActionHandler> OnActionHandlerCompleted { get; set; }
		public Action<string> OnUserDebounceCompletion { get; set; }

		/// <summary>
		/// Timers are never removed here, so each user's first timer is reused for all of that
		/// user's later actions.
		/// </summary>
		private Dictionary<string, Timer> UsersQueueDebounce = new Dictionary<string, Timer>();

		public ActionQueueService()
		{
			if (InQueueActions == null)
			{
				InQueueActions = new Dictionary<string, List<ActionHandler>>();
			}
		}

		public async Task StartAction(SilverUserSession userSession, ActionHandler actionHandler)
		{
			if (InQueueActions == null)
			{
				InQueueActions = new Dictionary<string, List<ActionHandler>>();
			}

			List<ActionHandler> usersActionHandlers = new List<ActionHandler>();
			var userName = userSession.CurrentUserName.ToString();
			if (InQueueActions.ContainsKey(userName))
			{
				usersActionHandlers = InQueueActions[userName];

			}
			else
			{
				InQueueActions.Add(userName, usersActionHandlers);
			}
			if (!UsersQueueDebounce.ContainsKey(userName))
			{
				// AutoReset false makes the timer fire once per Start: an end at 0s and another at
				// 2s give a single callback near 5s.
				Timer debounceTimer = new Timer(3000);
				debounceTimer.AutoReset = false;

				debounceTimer.Elapsed += (x, y) =>
				{
					OnUserDebounceCompletion?.Invoke(userName);
					Console.WriteLine("User Debounced");

				};
				UsersQueueDebounce.Add(userName, debounceTimer);
			}

			usersActionHandlers.Add(actionHandler);
			OnActionHandlerStarted?.Invoke(actionHandler);

			await CleanCompletedTasks();
		}

		public async Task ActionEnded(SilverUserSession userSession, ActionHandler actionHandler)
		{
			var userName = userSession.CurrentUserName.ToString();
			if (InQueueActions.ContainsKey(userName))
			{
				var actionHandlers = InQueueActions[userName];
				actionHandlers.Remove(actionHandler);
			}

			// Stop followed by Start restarts the 3-second countdown from now.
			UsersQueueDebounce[userName].Stop();
			UsersQueueDebounce[userName].Start();
			await CleanCompletedTasks();
			OnActionHandlerCompleted?.Invoke(actionHandler);

		}


		public async Task<List<ActionHandler>> GetUsersActiveActions(SilverUserSession userSession, string? actionId = null, string entityId = null)
		{
			var userActiveActionHandlers = new List<ActionHandler>();
			// When the user is absent, TryGetValue sets the list to null, so the final line
			// returns a new empty list.
			if (InQueueActions.TryGetValue(userSession.CurrentUserName.ToString(), out userActiveActionHandlers))
			{
				var filteredActionHandlers = userActiveActionHandlers.AsQueryable();
				if (actionId != null)
					filteredActionHandlers = filteredActionHandlers.Where(x => x.UserAction.ActionId == actionId);
				if (entityId != null)
					filteredActionHandlers = filteredActionHandlers.Where(x => x.BusinessEntity.KeyProperty.ValueToString == entityId);

				return filteredActionHandlers.ToList();
			}
			return userActiveActionHandlers ?? new List<ActionHandler>();
		}

		public async Task CleanCompletedTasks()
		{
			if (InQueueActions.Count > 0)
			{
				foreach (var actionHandlers in InQueueActions.Values)
				{
					actionHandlers.RemoveAll(x => x.TaskCompleted);
				}
			}
			// Keys are copied with ToList first, because removing entries while enumerating the
			// dictionary would throw.
			foreach (var key in InQueueActions.Where(kvp => kvp.Value.Count == 0).Select(kvp => kvp.Key).ToList())
			{
				InQueueActions.Remove(key);
			}

		}

		/// <summary>
		/// Removal from the queue is left to CleanCompletedTasks once the handler reports
		/// TaskCompleted.
		/// </summary>
		public async Task CancelAction(ActionHandler actionHandler)
		{
			await actionHandler.CancelAsync();

		}
	}

}
