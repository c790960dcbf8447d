using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters
{
    public sealed class EventActionFlowNodeConverter : ActionFlowNodeConverter<EventAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.Event;
        protected override EventAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.Event ?? throw new ActionFlowCompilationException("Event configuration is required.");
            var action = new EventAction { AiSummary=configuration.AiSummary, TargetController=configuration.Target, EventType=configuration.EventType, Published=configuration.Published, GroupName=configuration.Group };
            // Groups are appended in declaration order, and an empty Any list adds nothing.
            foreach (var group in configuration.Any)
                action.OrConstraint.Add(ActionFlowConditionConversion.CompileAll(group.All, context));
            return action;
        }
        protected override void DecompileAction(EventAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
        {
            var configuration = new EventActionCompactConfiguration { AiSummary=action.AiSummary, Target=action.TargetController, EventType=action.EventType, Published=action.Published, Group=action.GroupName };
            foreach (var group in action.OrConstraint)
                configuration.Any.Add(ActionFlowConditionConversion.DecompileAll(group, action, context));
            specification.Event = configuration;
        }
        /// <summary>
        /// A variable named exactly BusinessEntityVariable is reported under the key
        /// businessEntity. All others fall back to the base lookup.
        /// </summary>
        public override string? GetSourceKey(IAction action, ActionVariableMeta variable) => variable.Variable == "BusinessEntityVariable" ? "businessEntity" : base.GetSourceKey(action, variable);
    }
}
