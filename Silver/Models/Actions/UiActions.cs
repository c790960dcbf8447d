/*
 * Declares the settings of UI and messaging steps: a toast, navigation, delay, reload, refresh,
 * loading indicator, mail and web service call. Most are plain properties. The mail step reports
 * its attachment variable ids as references. The web service step maps its stored properties onto
 * runtime names, declares four output locals whose Response type follows the expected content, and
 * merges response-derived variables into its locals.
 */
using Silver.Core;
using Silver.Models.SilverModels;
using System.Xml.Serialization;
using Newtonsoft.Json;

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

    /// <summary>
    /// Each attachment yields two references, its file and its data variable, so three attachments
    /// give six entries.
    /// </summary>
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
public class WebServiceAction : ResultAction, ISetupDepandantAction
{
    /// <summary>
    /// Each constant serves as both the name and the local name of an output local in
    /// GetLocalVariables.
    /// </summary>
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

    // The runtime's names: Endpoint is Navigation; TimeoutSeconds is TimeoutDelay (0 = default); RetryAttempts counts
    // every attempt, NumberOfRetryOnFail only the retries.
    [JsonIgnore, XmlIgnore]
    public SilverParameter Endpoint { get => Navigation; set => Navigation = value; }

    [JsonIgnore, XmlIgnore]
    public int? TimeoutSeconds { get => TimeoutDelay > 0 ? TimeoutDelay : null; set => TimeoutDelay = value ?? 0; }

    [JsonIgnore, XmlIgnore]
    public int? RetryAttempts { get => NumberOfRetryOnFail + 1; set => NumberOfRetryOnFail = Math.Max(0, (value ?? 1) - 1); }

    // The local variable that receives the response.
    [JsonIgnore, XmlIgnore]
    public string ResponseVariableName => Response;

    [JsonIgnore, XmlIgnore]
    public WebServiceStatus Status { get; set; }

    // The variables the response produced; they become local variables of the action.
    [JsonIgnore, XmlIgnore]
    public List<ActionVariable> ProcessedVariables
    {
        get => processedVariables;
        set
        {
            // Null becomes an empty list. Locals with the LocalName of any new variable are
            // removed before the new ones are added, so setting again replaces same-named locals
            // instead of adding a second copy. Locals from an earlier set whose names are absent
            // from the new one stay.
            processedVariables = value ?? new();
            LocalVariables.RemoveAll(variable => processedVariables.Any(processed => processed.LocalName == variable.LocalName));
            LocalVariables.AddRange(processedVariables);
        }
    }

    private List<ActionVariable> processedVariables = new();

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        variables.Add(Local(ResponseCode, ResponseCode, ActionVariableTypes.Number));
        variables.Add(Local(ExceptionMessage, ExceptionMessage, ActionVariableTypes.String));
        variables.Add(Local(DataType, DataType, ActionVariableTypes.String));
        // The Response local's type follows ResponseContentType: Json and Xml keep their kind,
        // Text and Html become String, and any other value becomes Data.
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
        // A missing Navigation counts the same as a blank URL.
        if (string.IsNullOrWhiteSpace(Navigation?.Value))
        {
            errors.Add(Problem("a URL is required."));
        }

        return errors;
    }
}
