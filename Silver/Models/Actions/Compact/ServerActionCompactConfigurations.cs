/*
 * Configurations for notification, navigation, timing, mail and web-service nodes. Reload and
 * Refresh hold no settings at all. SendMail keeps recipients, copies and blind copies as parameter
 * lists and attachments by variable alias. WebService holds the HTTP method, a navigation
 * parameter, headers and body as parameter lists, request and response content types, a timeout
 * and a retry count.
 */
using Silver.Core;

namespace Silver.Models.Actions.Compact;

public class ToastActionCompactConfiguration
{
    /// <summary>
    /// Uses the notification type enum nested in INotification.
    /// </summary>
    public INotification.NotificationType Type { get; set; }

    public ActionCompactParameterSpecification Title { get; set; }

    public ActionCompactParameterSpecification Message { get; set; }

    public string NavigationUrl { get; set; }
}

public class NavigationActionCompactConfiguration
{
    public string NavigationUrl { get; set; }
}

public class DelayActionCompactConfiguration
{
    /// <summary>
    /// A whole number of seconds.
    /// </summary>
    public int Seconds { get; set; }
}

public class ReloadActionCompactConfiguration
{
}

public class RefreshActionCompactConfiguration
{
}

public class LoadingActionCompactConfiguration
{
    /// <summary>
    /// The flag is kept apart from Text, so the text parameter can be set whichever way the flag
    /// points.
    /// </summary>
    public bool IsLoading { get; set; }

    public ActionCompactParameterSpecification Text { get; set; }
}

public class SendMailActionCompactConfiguration
{
    public ActionCompactParameterSpecification Sender { get; set; }

    public List<ActionCompactParameterSpecification> Recipients { get; set; } = new();

    public List<ActionCompactParameterSpecification> Cc { get; set; } = new();

    public List<ActionCompactParameterSpecification> Bcc { get; set; } = new();

    public ActionCompactParameterSpecification Subject { get; set; }

    public ActionCompactParameterSpecification Body { get; set; }

    /// <summary>
    /// Tells whether Body is HTML; the body is a single parameter either way.
    /// </summary>
    public bool HtmlBody { get; set; }

    public List<MailAttachmentCompactSpecification> Attachments { get; set; } = new();

    public bool CancelOnError { get; set; }
}

// FileAlias and DataAlias name the variables holding the file and its data.
public class MailAttachmentCompactSpecification
{
    public ActionCompactParameterSpecification FileName { get; set; }

    public string FileAlias { get; set; }

    public string DataAlias { get; set; }
}

public class WebServiceActionCompactConfiguration
{
    public WebServiceMethods Method { get; set; }

    public ActionCompactParameterSpecification Navigation { get; set; }

    public string AuthorizationProfileId { get; set; }

    public List<ActionCompactParameterSpecification> Headers { get; set; } = new();

    /// <summary>
    /// ContentTypeExtensions maps this enum to a MIME type, and the response type to both a MIME
    /// type and a file type.
    /// </summary>
    public RequestContentType RequestContentType { get; set; }

    public List<ActionCompactParameterSpecification> Body { get; set; } = new();

    public ResponseContentType ResponseContentType { get; set; }

    /// <summary>
    /// The timeout and retry count are ints that default to 0.
    /// </summary>
    public int TimeoutDelay { get; set; }

    public int NumberOfRetryOnFail { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}
