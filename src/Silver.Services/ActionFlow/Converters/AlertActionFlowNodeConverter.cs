/*
 * Converts an alert node between its compact "alert" configuration and an AlertAction. The title
 * and message go through the context's parameter conversion, and the confirm button goes through
 * the shared button mapping.
 */
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters;

public sealed class AlertActionFlowNodeConverter : ActionFlowNodeConverter<AlertAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Alert;

    protected override AlertAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        // A node typed Alert without an alert block is rejected, with the node name in the error
        // message.
        AlertActionCompactConfiguration configuration = specification.Alert
            ?? throw new ActionFlowCompilationException($"Alert action '{specification.Name}' requires an 'alert' configuration.");

        return new AlertAction
        {
            Title = context.CompileParameter(configuration.Title),
            Message = context.CompileParameter(configuration.Message),
            ConfirmButtonStyle = ActionFlowConversion.CompileButton(configuration.ConfirmButton)
        };
    }

    protected override void DecompileAction(AlertAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
    {
        // The configuration is always rebuilt here, so any alert block already on the
        // specification is replaced.
        specification.Alert = new AlertActionCompactConfiguration
        {
            Title = context.DecompileParameter(action.Title, action),
            Message = context.DecompileParameter(action.Message, action),
            ConfirmButton = ActionFlowConversion.DecompileButton(action.ConfirmButtonStyle)
        };
    }
}
