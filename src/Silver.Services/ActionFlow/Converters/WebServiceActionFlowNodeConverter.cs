using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

/// <summary>
/// Native compact-mode converter for <see cref="WebServiceAction"/>.
/// </summary>
public sealed class WebServiceActionFlowNodeConverter : ActionFlowNodeConverter<WebServiceAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.WebService;

    protected override WebServiceAction CompileAction(ActionCompactNodeSpecification specification
        , ActionFlowCompilationContext context)
    {
        // Both error messages include specification.Name, so the failure points at the node that
        // caused it.
        var configuration = specification.WebService
            ?? throw new ActionFlowCompilationException($"Web service action '{specification.Name}' requires a 'webService' configuration.");

        // Navigation is checked on its own because it is compiled directly below, and a missing
        // value is reported with the node's name.
        if (configuration.Navigation is null)
        {
            throw new ActionFlowCompilationException($"Web service action '{specification.Name}' requires navigation.");
        }

        // Only Navigation goes through the context; the method, profile, content types, timeout,
        // retry count and breakpoint flag pass through unchanged.
        var action = new WebServiceAction
        {
            Method = configuration.Method,
            AuthorizationProfileId = configuration.AuthorizationProfileId,
            Navigation = context.CompileParameter(configuration.Navigation),
            RequestContentType = configuration.RequestContentType,
            ResponseContentType = configuration.ResponseContentType,
            TimeoutDelay = configuration.TimeoutDelay,
            NumberOfRetryOnFail = configuration.NumberOfRetryOnFail,
            PostSetupBreakpoint = configuration.PostSetupBreakpoint,
            CancelOnError = configuration.CancelOnError
        };

        // Headers and body entries are compiled one at a time and appended to the Parameters lists
        // the new action already holds. This keeps the compact order.
        foreach (ActionCompactParameterSpecification header in configuration.Headers)
        {
            action.HeaderParameters.Parameters.Add(context.CompileParameter(header));
        }

        foreach (ActionCompactParameterSpecification bodyEntry in configuration.Body)
        {
            action.Body.Parameters.Add(context.CompileParameter(bodyEntry));
        }


        return action;
    }

    protected override void DecompileAction(WebServiceAction action, ActionCompactNodeSpecification specification
        , ActionFlowDecompilationContext context)
    {
        var configuration = new WebServiceActionCompactConfiguration
        {
            Method = action.Method,
            AuthorizationProfileId = action.AuthorizationProfileId,
            Navigation = context.DecompileParameter(action.Navigation, action),
            RequestContentType = action.RequestContentType,
            ResponseContentType = action.ResponseContentType,
            TimeoutDelay = action.TimeoutDelay,
            NumberOfRetryOnFail = action.NumberOfRetryOnFail,
            PostSetupBreakpoint = action.PostSetupBreakpoint,
            CancelOnError = action.CancelOnError
        };

        foreach (SilverParameter header in action.HeaderParameters.Parameters)
        {
            configuration.Headers.Add(context.DecompileParameter(header, action));
        }

        foreach (SilverParameter bodyEntry in action.Body.Parameters)
        {
            configuration.Body.Add(context.DecompileParameter(bodyEntry, action));
        }

        specification.WebService = configuration;
    }

    /// <summary>
    /// Maps the four response variables by property name to fixed keys. For example, a LocalName of
    /// "ResponseCode" gives "responseCode". Any other variable falls back to the base converter's
    /// key.
    /// </summary>
    public override string GetSourceKey(IAction action, ActionVariableMeta variable)
    {
        return variable.LocalName switch
        {
            nameof(WebServiceAction.ResponseCode) => "responseCode",
            nameof(WebServiceAction.ExceptionMessage) => "exceptionMessage",
            nameof(WebServiceAction.DataType) => "dataType",
            nameof(WebServiceAction.Response) => "response",
            _ => base.GetSourceKey(action, variable)
        };
    }
}
