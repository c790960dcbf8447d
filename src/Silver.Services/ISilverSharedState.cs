/*
 * Holds a notification event handler and a settable global notification list.
 */
using Silver.Models.Addons;

namespace Silver.Services;

public interface ISilverSharedState
{
    EventHandler<NotificationModel>? OnNotify { get; set; }
    List<NotificationModel> GlobalNotifications { get; set; }
}
