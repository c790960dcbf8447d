using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters
{
    /// <summary>
    /// Maps Background nodes field by field in both directions. The compact field Group corresponds
    /// to GroupName on the action, so the two mappings below must stay mirrored.
    /// </summary>
    public sealed class BackgroundActionFlowNodeConverter : ActionFlowNodeConverter<BackgroundAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.Background;
        protected override BackgroundAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            // A Background node without its background block fails here instead of compiling into
            // an action with default schedule settings.
            var configuration = specification.Background ?? throw new ActionFlowCompilationException("Background configuration is required.");
            return new BackgroundAction { AiSummary=configuration.AiSummary, WorkerType=configuration.WorkerType, RecurrentType=configuration.RecurrentType, RecurrentValue=configuration.RecurrentValue, StartAt=configuration.StartAt, EndAt=configuration.EndAt, NumberOfTries=configuration.NumberOfTries, Published=configuration.Published, UserId=configuration.UserId, GroupName=configuration.Group };
        }
        protected override void DecompileAction(BackgroundAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Background=new() { AiSummary=action.AiSummary, WorkerType=action.WorkerType, RecurrentType=action.RecurrentType, RecurrentValue=action.RecurrentValue, StartAt=action.StartAt, EndAt=action.EndAt, NumberOfTries=action.NumberOfTries, Published=action.Published, UserId=action.UserId, Group=action.GroupName };
    }
}
