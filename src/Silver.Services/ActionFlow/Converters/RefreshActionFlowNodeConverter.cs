using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters;

public sealed class RefreshActionFlowNodeConverter : ActionFlowNodeConverter<RefreshAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Refresh;

    protected override RefreshAction CompileAction(
        ActionCompactNodeSpecification specification,
        ActionFlowCompilationContext context)
    {
        if (specification.Refresh == null) throw new ActionFlowCompilationException(
            $"Refresh action '{specification.Name}' requires a 'refresh' configuration.");
        return new RefreshAction();
    }

    protected override void DecompileAction(
        RefreshAction action,
        ActionCompactNodeSpecification specification,
        ActionFlowDecompilationContext context)
    {
        // An empty block is written so that compiling this specification again passes the null
        // check.
        specification.Refresh = new RefreshActionCompactConfiguration();
    }
}
