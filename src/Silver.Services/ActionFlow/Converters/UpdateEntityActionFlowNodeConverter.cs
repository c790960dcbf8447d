using System;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters
{
    public sealed class UpdateEntityActionFlowNodeConverter : ActionFlowNodeConverter<UpdateEntityAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.UpdateEntity;

        protected override UpdateEntityAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.UpdateEntity ?? throw new ActionFlowCompilationException($"Update entity action '{specification.Name}' requires an 'updateEntity' configuration.");
            // A blank or whitespace-only target fails here, as does a null identifier. The
            // parameters list has no such check.
            if (string.IsNullOrWhiteSpace(configuration.Target)) throw new ActionFlowCompilationException($"Update entity action '{specification.Name}' requires a target.");
            if (configuration.Identifier == null) throw new ActionFlowCompilationException($"Update entity action '{specification.Name}' requires an identifier.");

            var action = new UpdateEntityAction
            {
                TargetName = configuration.Target,
                TargetIdentifier = context.CompileParameter(configuration.Identifier),
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                PostSetupBreakpoint = configuration.PostSetupBreakpoint,
                CancelOnError = configuration.CancelOnError
            };
            foreach (var parameter in configuration.Parameters)
                action.UpdateParameters.Parameters.Add(context.CompileParameter(parameter));
            return action;
        }

        protected override void DecompileAction(UpdateEntityAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
        {
            var configuration = new UpdateEntityActionCompactConfiguration
            {
                Target = action.TargetName,
                Identifier = context.DecompileParameter(action.TargetIdentifier, action),
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                PostSetupBreakpoint = action.PostSetupBreakpoint,
                CancelOnError = action.CancelOnError
            };
            foreach (var parameter in action.UpdateParameters.Parameters)
                configuration.Parameters.Add(context.DecompileParameter(parameter, action));
            specification.UpdateEntity = configuration;
        }

        public override string? GetSourceKey(IAction action, ActionVariableMeta variable)
        {
            // The variable whose LocalName is exactly LocalBusinessEntity, compared ordinally and
            // so case-sensitively, is exposed under the key result. Every other variable uses the
            // base lookup.
            if (string.Equals(variable.LocalName, "LocalBusinessEntity", StringComparison.Ordinal)) return "result";
            return base.GetSourceKey(action, variable);
        }
    }
}
