/*
 * Declares a notification's title, message and kind; the enum's lower-case success has the same
 * value as Success.
 */
namespace Silver.Core;

public interface INotification
{
    enum NotificationType
    {
        Information,
        Success,
        Warning,
        Error,
        Failed,
        success = Success
    }

    string Title { get; set; }

    string Message { get; set; }

    NotificationType TypeOfNotification { get; set; }
}
