using Silver.Core;
using Silver.Models.Addons;

namespace Silver.Services;

/// <summary>
/// Stores notifications and announces changes through OnNotify.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Settable, so a holder can replace the whole Errors instance.
    /// </summary>
    Errors Errors { get; set; }
    /// <summary>
    /// A property of delegate type rather than an event. Assigning with = replaces every existing
    /// handler, and any holder can invoke it.
    /// </summary>
    EventHandler<NotificationModel>? OnNotify { get; set; }

    /// <summary>
    /// Adds a notification to the database and raises the OnNotify event.
    /// </summary>
    /// <param name="notification">The notification to add.</param>
    /// <param name="isWarning">If true, actions requiring action appear as warnings in the UI.</param>
    /// <returns>The created notification, or null on failure.</returns>
    Task<NotificationModel?> CreateNotification(NotificationModel notification, bool isWarning = false);

    /// <summary>
    /// Adds a notification to the database and raises the OnNotify event.
    /// </summary>
    /// <param name="personId">The person (user) ID who will receive the notification.</param>
    /// <param name="message">The notification message.</param>
    /// <param name="details">The notification details.</param>
    /// <param name="link">The link to the details page.</param>
    /// <param name="isWarning">If true, actions requiring action appear as warnings in the UI.</param>
    /// <returns>The created notification, or null on failure.</returns>
    Task<NotificationModel?> CreateNotification(string personId, string message, string details, string link, bool isWarning = false);

    /// <summary>
    /// Gets a list of notifications for the current user from the NotificationService.
    /// </summary>
    /// <returns>A list of notifications for the current user.</returns>
    Task<List<NotificationModel>> GetUsersNotifications();

    /// <summary>
    /// Retrieves unseen notifications for the current user.
    /// </summary>
    /// <returns>A list of unseen notifications for the user, or an empty list if none are found.</returns>
    Task<List<NotificationModel>> GetUsersUnseenNotifications();

    /// <summary>
    ///  Marks a notification as seen in the database and raises the OnNotify event.
    /// </summary>
    /// <param name="notification"></param>
    /// <returns></returns>
    Task MarkAsSeenByLink(NotificationModel notification);

    /// <summary>
    /// Updates a notification in the database and raises the OnNotify event.
    /// </summary>
    /// <param name="notification"></param>
    /// <returns></returns>
    Task<NotificationModel?> UpdateAsync(NotificationModel notification);
}
