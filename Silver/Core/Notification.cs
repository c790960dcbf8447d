namespace Silver.Core;

// A message for the user interface (a toast).
public class Notification : INotification
{
    public string Title { get; set; }

    public string Message { get; set; }

    public INotification.NotificationType TypeOfNotification { get; set; }

    // How long the toast stays, in milliseconds (0: the UI's default).
    public int TimeOut { get; set; }
}
