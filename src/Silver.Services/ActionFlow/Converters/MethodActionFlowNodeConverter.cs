using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters
{
    public sealed class MethodActionFlowNodeConverter : ActionFlowNodeConverter<MethodAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.Method;

        protected override MethodAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.Method ?? throw new ActionFlowCompilationException("Method configuration is required.");
            var action = new MethodAction { AiSummary=configuration.AiSummary, Published=configuration.Published, GroupName=configuration.Group, IsUserInteractive=configuration.UserInteractive, EnableCache=configuration.EnableCache, CachingType=configuration.CachingType, CacheTime=configuration.CacheTime };
            foreach (var parameter in configuration.Parameters)
                action.RequiredIncomingVariablesMeta.Add(CreateInputMeta(parameter, context, action));
            foreach (var parameter in configuration.Returns)
                action.ReturnVariablesMeta.Add(CreateReturnMeta(parameter, context, action));
            // This runs only after the loop above has added every input, so the check sees the
            // full input list whatever the declaration order.
            foreach (var input in action.RequiredIncomingVariablesMeta)
            {
                if (action.TryGetDefaultReferencedInput(input, out var referencedInput))
                    throw new ActionFlowCompilationException($"Default value for method input '{input.Name}' cannot " +
                        $"reference method input '{referencedInput}'.");
            }
            return action;
        }

        protected override void DecompileAction(MethodAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
        {
            var configuration = new MethodActionCompactConfiguration { AiSummary=action.AiSummary, Published=action.Published, Group=action.GroupName, UserInteractive=action.IsUserInteractive, EnableCache=action.EnableCache, CachingType=action.CachingType, CacheTime=action.CacheTime };
            foreach (var parameter in action.RequiredIncomingVariablesMeta)
                configuration.Parameters.Add(DecompileInputMeta(parameter, context, action));
            foreach (var parameter in action.ReturnVariablesMeta)
                configuration.Returns.Add(DecompileReturnMeta(parameter));
            specification.Method = configuration;
        }

        /// <summary>
        /// Builds input metadata with a fresh ID from the context generator, and Name, Variable and
        /// LocalName all take the compact name. A default value is allowed only for types that
        /// SupportsMethodInputDefault accepts and is compiled through the context. A null default
        /// stays null.
        /// </summary>
        private static ActionVariableMeta CreateInputMeta(ActionVariableContractCompactSpecification specification, ActionFlowCompilationContext context, IAction action)
        {
            if (specification.DefaultValue != null
                && !ActionVariableMeta.SupportsMethodInputDefault(specification.Type))
                throw new ActionFlowCompilationException($"Method input '{specification.Name}' of type " +
                    $"'{specification.Type}' does not support a default value.");
            return new ActionVariableMeta(action) { ID=context.IdGenerator.NewId(), Name=specification.Name, Description=specification.Description, Type=specification.Type, IsRequired=specification.Required, DefaultValue=specification.DefaultValue == null ? null : context.CompileParameter(specification.DefaultValue), BusinessEntityName=specification.BusinessEntityName, FileType=specification.FileType, Variable=specification.Name, LocalName=specification.Name };
        }

        private static ActionVariableMeta CreateReturnMeta(ActionVariableContractCompactSpecification specification, ActionFlowCompilationContext context, IAction action)
        {
            if (!specification.Required) throw new ActionFlowCompilationException("Method return '" + specification.Name + "' cannot be optional.");
            if (specification.DefaultValue != null) throw new ActionFlowCompilationException("Method return '" + specification.Name + "' cannot have a default value.");
            return new ActionVariableMeta(action) { ID=context.IdGenerator.NewId(), Name=specification.Name, Description=specification.Description, Type=specification.Type, IsRequired=true, BusinessEntityName=specification.BusinessEntityName, FileType=specification.FileType, Variable=specification.Name, LocalName=specification.Name };
        }

        private static ActionVariableContractCompactSpecification DecompileInputMeta(ActionVariableMeta variable, ActionFlowDecompilationContext context, IAction action) => new() { Name=variable.Name, Description=variable.Description, Type=variable.Type.GetValueOrDefault(), Required=variable.IsRequired, DefaultValue=context.DecompileParameter(variable.DefaultValue, action), BusinessEntityName=variable.BusinessEntityName, FileType=variable.FileType };
        /// <summary>
        /// Return metadata has no default to restore, so only the contract fields are written back.
        /// </summary>
        private static ActionVariableContractCompactSpecification DecompileReturnMeta(ActionVariableMeta variable) => new() { Name=variable.Name, Description=variable.Description, Type=variable.Type.GetValueOrDefault(), Required=true, BusinessEntityName=variable.BusinessEntityName, FileType=variable.FileType };
    }
}
