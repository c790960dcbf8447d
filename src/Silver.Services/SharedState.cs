using Silver.Models.Addons;
using System;
using System.Collections.Generic;

namespace Silver.Services
{
	/// <summary>
	/// A service that implements silvers sharable state mechanism.
	/// </summary>
	public class SilverSharedAppState : ISilverSharedState
	{
		/// <summary>
		/// Null until assigned; the constructor never creates the list.
		/// </summary>
		public List<NotificationModel> GlobalNotifications { get; set; }
		/// <summary>
		/// Null until a handler is assigned, so invoke it with a null check.
		/// </summary>
		public EventHandler<NotificationModel> OnNotify { get; set; }
		/// <summary>
		/// Constructor
		/// </summary>
		public SilverSharedAppState()
		{

		}
	}
}
