using System;
using System.Collections.Generic;
using System.Linq;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters
{
    /// <summary>
    /// Shared parameter-list copier used by the create, list-update and form-update converters, so
    /// both directions handle parameters the same way.
    /// </summary>
    internal static class EntityCompactConversion
    {
        /// <summary>
        /// A null source is treated as an empty sequence, which leaves the target unchanged. Each
        /// spec is compiled in order and appended, so any entries already in target are kept ahead
        /// of the new ones.
        /// </summary>
        public static void AddParameters(SilverParameters target, IEnumerable<ActionCompactParameterSpecification>? source, ActionFlowCompilationContext context)
        {
            foreach (var spec in source ?? [])
                target.Parameters.Add(context.CompileParameter(spec));
        }

        public static void AddParameters(ICollection<ActionCompactParameterSpecification> target, SilverParameters? source, IAction action, ActionFlowDecompilationContext context)
        {
            foreach (var parameter in source?.Parameters ?? [])
                target.Add(context.DecompileParameter(parameter, action));
        }
    }

    public sealed class GetEntityActionFlowNodeConverter
        : ActionFlowNodeConverter<GetEntityAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.GetEntity;

        protected override GetEntityAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.GetEntity ?? throw new ActionFlowCompilationException("getEntity configuration is required.");
            return new GetEntityAction
            {
                EntityType = configuration.EntityType,
                TargetType = configuration.TargetType,
                TargetName = configuration.Target,
                TargetIdentifier = context.CompileParameter(configuration.Identifier),
                WhereConstraints = ActionFlowConditionConversion.CompileAll(configuration.Where, context),
                IncludedSubControllers = configuration.IncludedSubControllers.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                PostSetupBreakpoint = configuration.PostSetupBreakpoint,
                CancelOnError = configuration.CancelOnError
            };
        }

        protected override void DecompileAction(GetEntityAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var configuration = new GetEntityActionCompactConfiguration
            {
                EntityType = action.EntityType,
                TargetType = action.TargetType,
                Target = action.TargetName,
                Identifier = context.DecompileParameter(action.TargetIdentifier, action),
                Where = ActionFlowConditionConversion.DecompileAll(action.WhereConstraints, action, context).All,
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                PostSetupBreakpoint = action.PostSetupBreakpoint,
                CancelOnError = action.CancelOnError
            };
            // Copied with the indexer, so a repeated key overwrites the earlier value and does not
            // throw as ToDictionary does when compiling.
            foreach (var included in action.IncludedSubControllers)
                configuration.IncludedSubControllers[included.Key] = included.Value;
            node.GetEntity = configuration;
        }

        /// <summary>
        /// Maps an output variable's local name to the key the compact form uses. For example,
        /// LocalName "ResultFound" gives "resultFound". Names starting with "SubController:" return
        /// the variable's full Name instead of a fixed key. A null LocalName matches no case and
        /// falls to the base.
        /// </summary>
        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName switch
            {
                nameof(GetEntityAction.LocalBusinessEntity) => "result",
                nameof(GetEntityAction.ResultFound) => "resultFound",
                nameof(GetEntityAction.FailedMessage) => "failedMessage",
                _ when variable.LocalName?.StartsWith("SubController:") == true => variable.Name,
                _ => base.GetSourceKey(action, variable)
            };
    }

    public sealed class GetEntityListActionFlowNodeConverter
        : ActionFlowNodeConverter<GetEntityListAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.GetEntityList;

        protected override GetEntityListAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.GetEntityList ?? throw new ActionFlowCompilationException("getEntityList configuration is required.");
            return new GetEntityListAction
            {
                EntityType = configuration.EntityType,
                TargetName = configuration.Target,
                Skip = configuration.Skip,
                Take = configuration.Take,
                SkipParameter = configuration.SkipParameter is null ? null : context.CompileParameter(configuration.SkipParameter),
                TakeParameter = configuration.TakeParameter is null ? null : context.CompileParameter(configuration.TakeParameter),
                WhereConstraints = ActionFlowConditionConversion.CompileAll(configuration.Where, context),
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                PostSetupBreakpoint = configuration.PostSetupBreakpoint,
                CancelOnError = configuration.CancelOnError
            };
        }

        protected override void DecompileAction(GetEntityListAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context) =>
            node.GetEntityList = new GetEntityListActionCompactConfiguration
            {
                EntityType = action.EntityType,
                Target = action.TargetName,
                Skip = action.Skip,
                Take = action.Take,
                SkipParameter = context.DecompileParameter(action.SkipParameter, action),
                TakeParameter = context.DecompileParameter(action.TakeParameter, action),
                Where = ActionFlowConditionConversion.DecompileAll(action.WhereConstraints, action, context).All,
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                PostSetupBreakpoint = action.PostSetupBreakpoint,
                CancelOnError = action.CancelOnError
            };

        /// <summary>
        /// Like the single get, with one more mapping: ResultCount becomes "count".
        /// </summary>
        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName switch
            {
                nameof(GetEntityListAction.LocalBusinessEntityList) => "result",
                nameof(GetEntityListAction.ResultCount) => "count",
                nameof(GetEntityListAction.ResultFound) => "resultFound",
                nameof(GetEntityListAction.FailedMessage) => "failedMessage",
                _ => base.GetSourceKey(action, variable)
            };
    }

    public sealed class GetLookupActionFlowNodeConverter
        : ActionFlowNodeConverter<GetLookupAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.GetLookup;

        /// <summary>
        /// A lookup has no entity type and no where conditions. Only the target, paging and flags
        /// carry over.
        /// </summary>
        protected override GetLookupAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.GetLookup ?? throw new ActionFlowCompilationException("getLookup configuration is required.");
            return new GetLookupAction
            {
                TargetName = configuration.Target,
                Skip = configuration.Skip,
                Take = configuration.Take,
                SkipParameter = configuration.SkipParameter is null ? null : context.CompileParameter(configuration.SkipParameter),
                TakeParameter = configuration.TakeParameter is null ? null : context.CompileParameter(configuration.TakeParameter),
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                PostSetupBreakpoint = configuration.PostSetupBreakpoint,
                CancelOnError = configuration.CancelOnError
            };
        }

        protected override void DecompileAction(GetLookupAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context) =>
            node.GetLookup = new GetLookupActionCompactConfiguration
            {
                Target = action.TargetName,
                Skip = action.Skip,
                Take = action.Take,
                SkipParameter = context.DecompileParameter(action.SkipParameter, action),
                TakeParameter = context.DecompileParameter(action.TakeParameter, action),
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                PostSetupBreakpoint = action.PostSetupBreakpoint,
                CancelOnError = action.CancelOnError
            };
    }

    public sealed class CreateEntityActionFlowNodeConverter
        : ActionFlowNodeConverter<CreateEntityAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.CreateEntity;

        protected override CreateEntityAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.CreateEntity ?? throw new ActionFlowCompilationException("createEntity configuration is required.");
            // PostSetupBreakpoint is not copied for this node, in either direction.
            var action = new CreateEntityAction
            {
                TargetName = configuration.Target,
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                CancelOnError = configuration.CancelOnError
            };
            // Parameters are added after the action exists, because AddParameters appends into the
            // action's CreateParameters collection.
            EntityCompactConversion.AddParameters(action.CreateParameters, configuration.Parameters, context);
            return action;
        }

        protected override void DecompileAction(CreateEntityAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var configuration = new CreateEntityActionCompactConfiguration
            {
                Target = action.TargetName,
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                CancelOnError = action.CancelOnError
            };
            EntityCompactConversion.AddParameters(configuration.Parameters, action.CreateParameters, action, context);
            node.CreateEntity = configuration;
        }

        /// <summary>
        /// Only LocalBusinessEntity has its own key here. Every other variable uses the base key.
        /// </summary>
        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName == nameof(CreateEntityAction.LocalBusinessEntity) ? "result" : base.GetSourceKey(action, variable);
    }

    public sealed class UpdateEntityListActionFlowNodeConverter
        : ActionFlowNodeConverter<UpdateEntityListAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.UpdateEntityList;

        protected override UpdateEntityListAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.UpdateEntityList ?? throw new ActionFlowCompilationException("updateEntityList configuration is required.");
            var action = new UpdateEntityListAction
            {
                TargetName = configuration.Target,
                TargetID = string.IsNullOrWhiteSpace(configuration.TargetAlias) ? null : context.ResolveAlias(configuration.TargetAlias).ID,
                WhereConstraints = ActionFlowConditionConversion.CompileAll(configuration.Where, context),
                UpdateParameters = new SilverParameters(),
                Skip = configuration.Skip,
                Take = configuration.Take,
                SkipParameter = configuration.SkipParameter is null ? null : context.CompileParameter(configuration.SkipParameter),
                TakeParameter = configuration.TakeParameter is null ? null : context.CompileParameter(configuration.TakeParameter),
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                PostSetupBreakpoint = configuration.PostSetupBreakpoint,
                CancelOnError = configuration.CancelOnError
            };
            EntityCompactConversion.AddParameters(action.UpdateParameters, configuration.Parameters, context);
            return action;
        }

        protected override void DecompileAction(UpdateEntityListAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var configuration = new UpdateEntityListActionCompactConfiguration
            {
                Target = action.TargetName,
                Skip = action.Skip,
                Take = action.Take,
                SkipParameter = context.DecompileParameter(action.SkipParameter, action),
                TakeParameter = context.DecompileParameter(action.TakeParameter, action),
                TargetAlias = context.ResolveAliasById(action, action.TargetID),
                Where = ActionFlowConditionConversion.DecompileAll(action.WhereConstraints, action, context).All,
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                PostSetupBreakpoint = action.PostSetupBreakpoint,
                CancelOnError = action.CancelOnError
            };
            // Appended after the configuration is built, into its existing Parameters collection,
            // which keeps the order of UpdateParameters.
            EntityCompactConversion.AddParameters(configuration.Parameters, action.UpdateParameters, action, context);
            node.UpdateEntityList = configuration;
        }

        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName == nameof(UpdateEntityListAction.LocalBusinessEntityList) ? "result" : base.GetSourceKey(action, variable);
    }

    public sealed class UpdateEntityFormActionFlowNodeConverter
        : ActionFlowNodeConverter<UpdateEntityFormAction>
    {
        /// <summary>
        /// Branch name for the cancel path, stored in SecondAction. The submit path uses the
        /// first-action label.
        /// </summary>
        public const string CancelBranch = "cancel";
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.UpdateEntityForm;

        protected override UpdateEntityFormAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.UpdateEntityForm ?? throw new ActionFlowCompilationException("updateEntityForm configuration is required.");
            var action = new UpdateEntityFormAction
            {
                TargetName = configuration.Target,
                TargetIdentifier = context.CompileParameter(configuration.Identifier),
                UpsertOnConfirm = configuration.UpsertOnConfirm,
                FirstActionLabel = configuration.SubmitLabel,
                SecondActionLabel = configuration.CancelLabel,
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                CancelOnError = configuration.CancelOnError
            };
            EntityCompactConversion.AddParameters(action.UpdateParameters, configuration.Parameters, context);
            return action;
        }

        protected override void DecompileAction(UpdateEntityFormAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var configuration = new UpdateEntityFormActionCompactConfiguration
            {
                Target = action.TargetName,
                Identifier = context.DecompileParameter(action.TargetIdentifier, action),
                UpsertOnConfirm = action.UpsertOnConfirm,
                SubmitLabel = action.FirstActionLabel,
                CancelLabel = action.SecondActionLabel,
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                CancelOnError = action.CancelOnError
            };
            EntityCompactConversion.AddParameters(configuration.Parameters, action.UpdateParameters, action, context);
            node.UpdateEntityForm = configuration;
        }

        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName == nameof(UpdateEntityFormAction.LocalBusinessEntity) ? "result" : base.GetSourceKey(action, variable);

        public override void SetBranch(IAction action, string branchName, IAction target)
        {
            // Only "cancel" on an UpdateEntityFormAction is handled here. Every other name or
            // action type goes to the base.
            if (action is UpdateEntityFormAction typed && branchName == CancelBranch) typed.SecondAction = target;
            else base.SetBranch(action, branchName, target);
        }

        public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
        {
            // Yields the cancel branch only when one is attached. Submit is not listed by this
            // method.
            if (action is UpdateEntityFormAction typed && typed.SecondAction is not null)
                yield return new(CancelBranch, typed.SecondAction);
        }
    }

    public sealed class DeleteEntityActionFlowNodeConverter
        : ActionFlowNodeConverter<DeleteEntityAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.DeleteEntity;

        protected override DeleteEntityAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.DeleteEntity ?? throw new ActionFlowCompilationException("deleteEntity configuration is required.");
            return new DeleteEntityAction
            {
                TargetName = configuration.Target,
                TargetIdentifier = context.CompileParameter(configuration.Identifier),
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                CancelOnError = configuration.CancelOnError
            };
        }

        protected override void DecompileAction(DeleteEntityAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context) =>
            node.DeleteEntity = new DeleteEntityActionCompactConfiguration
            {
                Target = action.TargetName,
                Identifier = context.DecompileParameter(action.TargetIdentifier, action),
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                CancelOnError = action.CancelOnError
            };

        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName == nameof(DeleteEntityAction.Errors) ? "errors" : base.GetSourceKey(action, variable);
    }

    public sealed class DeleteEntityListActionFlowNodeConverter
        : ActionFlowNodeConverter<DeleteEntityListAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.DeleteEntityList;

        protected override DeleteEntityListAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.DeleteEntityList ?? throw new ActionFlowCompilationException("deleteEntityList configuration is required.");
            return new DeleteEntityListAction
            {
                TargetName = configuration.Target,
                WhereConstraints = ActionFlowConditionConversion.CompileAll(configuration.Where, context),
                Skip = configuration.Skip,
                Take = configuration.Take,
                SkipParameter = configuration.SkipParameter is null ? null : context.CompileParameter(configuration.SkipParameter),
                TakeParameter = configuration.TakeParameter is null ? null : context.CompileParameter(configuration.TakeParameter),
                SuppressNotification = configuration.SuppressNotification,
                SuppressError = configuration.SuppressError,
                CancelOnError = configuration.CancelOnError
            };
        }

        protected override void DecompileAction(DeleteEntityListAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context) =>
            node.DeleteEntityList = new DeleteEntityListActionCompactConfiguration
            {
                Target = action.TargetName,
                Where = ActionFlowConditionConversion.DecompileAll(action.WhereConstraints, action, context).All,
                Skip = action.Skip,
                Take = action.Take,
                SkipParameter = context.DecompileParameter(action.SkipParameter, action),
                TakeParameter = context.DecompileParameter(action.TakeParameter, action),
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                CancelOnError = action.CancelOnError
            };

        /// <summary>
        /// SbeDeleteCount maps to "deleteCount" and LocalBusinessEntityList to "result". Every
        /// other variable uses the base key.
        /// </summary>
        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName switch
            {
                nameof(DeleteEntityListAction.SbeDeleteCount) => "deleteCount",
                nameof(DeleteEntityListAction.LocalBusinessEntityList) => "result",
                _ => base.GetSourceKey(action, variable)
            };
    }
}
