using Silver.Core;
using Silver.Models.SilverModels;

namespace Silver.Models.Actions;

public class ToastAction : BaseAction
{
    public SilverParameter Title { get; set; }

    public SilverParameter Message { get; set; }

    public INotification.NotificationType ToastType { get; set; }

    public string Navigation { get; set; }
}

public class NavigationAction : BaseAction
{
    public string Navigation { get; set; }
}

public class DelayAction : BaseAction
{
    public int Seconds { get; set; }
}

public class ReloadAction : BaseAction
{
}

public class RefreshAction : BaseAction
{
}

public class LoadingAction : BaseAction
{
    public bool IsLoading { get; set; }

    public SilverParameter LoadingText { get; set; }
}

public class SendMailAction : ResultAction
{
    public SilverParameter Sender { get; set; }

    public SilverParameter Subject { get; set; }

    public SilverParameter Body { get; set; }

    public SilverParameters Recipients { get; set; } = new();

    public SilverParameters CCRecipients { get; set; } = new();

    public SilverParameters BccRecipients { get; set; } = new();

    public List<MailAttachmentMeta> Attachments { get; set; } = new();

    public bool HtmlBody { get; set; }

    protected override IEnumerable<(string Field, string VariableId)> GetVariableReferences() => Attachments
        .SelectMany(attachment => new[] { ("attachment file", attachment.FileId), ("attachment data", attachment.FileData) });
}

public class MailAttachmentMeta
{
    public SilverParameter FileName { get; set; }

    // Ids of the variables holding the file and its data.
    public string FileId { get; set; }

    public string FileData { get; set; }
}

// Calls the URL in Navigation and exposes the response.
public class WebServiceAction : ResultAction
{
    public const string ResponseCode = nameof(ResponseCode);
    public const string ExceptionMessage = nameof(ExceptionMessage);
    public const string DataType = nameof(DataType);
    public const string Response = nameof(Response);

    public WebServiceMethods Method { get; set; }

    public string AuthorizationProfileId { get; set; }

    public SilverParameter Navigation { get; set; }

    public RequestContentType RequestContentType { get; set; }

    public ResponseContentType ResponseContentType { get; set; }

    public int TimeoutDelay { get; set; }

    public int NumberOfRetryOnFail { get; set; }

    public SilverParameters HeaderParameters { get; set; } = new();

    public SilverParameters Body { get; set; } = new();

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(Local(ResponseCode, ResponseCode, ActionVariableTypes.Number));
        variables.Add(Local(ExceptionMessage, ExceptionMessage, ActionVariableTypes.String));
        variables.Add(Local(DataType, DataType, ActionVariableTypes.String));
        variables.Add(Local(Response, Response, ResponseContentType switch
        {
            ResponseContentType.Json => ActionVariableTypes.Json,
            ResponseContentType.Xml => ActionVariableTypes.Xml,
            ResponseContentType.Text or ResponseContentType.Html => ActionVariableTypes.String,
            _ => ActionVariableTypes.Data
        }));
        return variables;
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        if (string.IsNullOrWhiteSpace(Navigation?.Value))
        {
            errors.Add(Problem("a URL is required."));
        }

        return errors;
    }
}
