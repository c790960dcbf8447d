using System;
using System.Collections.Generic;
using System.Linq;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters
{
    internal static class EntityCompactConversion
    {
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

        protected override GetEntityAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.GetEntity ?? throw new ActionFlowCompilationException("getEntity configuration is required.");
            return new GetEntityAction
            {
                EntityType = spec.EntityType,
                TargetType = spec.TargetType,
                TargetName = spec.Target,
                TargetIdentifier = context.CompileParameter(spec.Identifier),
                WhereConstraints = ActionFlowConditionConversion.CompileAll(spec.Where, context),
                IncludedSubControllers = spec.IncludedSubControllers.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                PostSetupBreakpoint = spec.PostSetupBreakpoint,
                CancelOnError = spec.CancelOnError
            };
        }

        protected override void DecompileAction(GetEntityAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var spec = new GetEntityActionCompactConfiguration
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
            foreach (var included in action.IncludedSubControllers)
                spec.IncludedSubControllers[included.Key] = included.Value;
            node.GetEntity = spec;
        }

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

        protected override GetEntityListAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.GetEntityList ?? throw new ActionFlowCompilationException("getEntityList configuration is required.");
            return new GetEntityListAction
            {
                EntityType = spec.EntityType,
                TargetName = spec.Target,
                Skip = spec.Skip,
                Take = spec.Take,
                SkipParameter = spec.SkipParameter is null ? null : context.CompileParameter(spec.SkipParameter),
                TakeParameter = spec.TakeParameter is null ? null : context.CompileParameter(spec.TakeParameter),
                WhereConstraints = ActionFlowConditionConversion.CompileAll(spec.Where, context),
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                PostSetupBreakpoint = spec.PostSetupBreakpoint,
                CancelOnError = spec.CancelOnError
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

        protected override GetLookupAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.GetLookup ?? throw new ActionFlowCompilationException("getLookup configuration is required.");
            return new GetLookupAction
            {
                TargetName = spec.Target,
                Skip = spec.Skip,
                Take = spec.Take,
                SkipParameter = spec.SkipParameter is null ? null : context.CompileParameter(spec.SkipParameter),
                TakeParameter = spec.TakeParameter is null ? null : context.CompileParameter(spec.TakeParameter),
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                PostSetupBreakpoint = spec.PostSetupBreakpoint,
                CancelOnError = spec.CancelOnError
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

        protected override CreateEntityAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.CreateEntity ?? throw new ActionFlowCompilationException("createEntity configuration is required.");
            var action = new CreateEntityAction
            {
                TargetName = spec.Target,
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                CancelOnError = spec.CancelOnError
            };
            EntityCompactConversion.AddParameters(action.CreateParameters, spec.Parameters, context);
            return action;
        }

        protected override void DecompileAction(CreateEntityAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var spec = new CreateEntityActionCompactConfiguration
            {
                Target = action.TargetName,
                SuppressNotification = action.SuppressNotification,
                SuppressError = action.SuppressError,
                CancelOnError = action.CancelOnError
            };
            EntityCompactConversion.AddParameters(spec.Parameters, action.CreateParameters, action, context);
            node.CreateEntity = spec;
        }

        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName == nameof(CreateEntityAction.LocalBusinessEntity) ? "result" : base.GetSourceKey(action, variable);
    }

    public sealed class UpdateEntityListActionFlowNodeConverter
        : ActionFlowNodeConverter<UpdateEntityListAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.UpdateEntityList;

        protected override UpdateEntityListAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.UpdateEntityList ?? throw new ActionFlowCompilationException("updateEntityList configuration is required.");
            var action = new UpdateEntityListAction
            {
                TargetName = spec.Target,
                TargetID = string.IsNullOrWhiteSpace(spec.TargetAlias) ? null : context.ResolveAlias(spec.TargetAlias).ID,
                WhereConstraints = ActionFlowConditionConversion.CompileAll(spec.Where, context),
                UpdateParameters = new SilverParameters(),
                Skip = spec.Skip,
                Take = spec.Take,
                SkipParameter = spec.SkipParameter is null ? null : context.CompileParameter(spec.SkipParameter),
                TakeParameter = spec.TakeParameter is null ? null : context.CompileParameter(spec.TakeParameter),
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                PostSetupBreakpoint = spec.PostSetupBreakpoint,
                CancelOnError = spec.CancelOnError
            };
            EntityCompactConversion.AddParameters(action.UpdateParameters, spec.Parameters, context);
            return action;
        }

        protected override void DecompileAction(UpdateEntityListAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var spec = new UpdateEntityListActionCompactConfiguration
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
            EntityCompactConversion.AddParameters(spec.Parameters, action.UpdateParameters, action, context);
            node.UpdateEntityList = spec;
        }

        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName == nameof(UpdateEntityListAction.LocalBusinessEntityList) ? "result" : base.GetSourceKey(action, variable);
    }

    public sealed class UpdateEntityFormActionFlowNodeConverter
        : ActionFlowNodeConverter<UpdateEntityFormAction>
    {
        public const string CancelBranch = "cancel";
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.UpdateEntityForm;

        protected override UpdateEntityFormAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.UpdateEntityForm ?? throw new ActionFlowCompilationException("updateEntityForm configuration is required.");
            var action = new UpdateEntityFormAction
            {
                TargetName = spec.Target,
                TargetIdentifier = context.CompileParameter(spec.Identifier),
                UpsertOnConfirm = spec.UpsertOnConfirm,
                FirstActionLabel = spec.SubmitLabel,
                SecondActionLabel = spec.CancelLabel,
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                CancelOnError = spec.CancelOnError
            };
            EntityCompactConversion.AddParameters(action.UpdateParameters, spec.Parameters, context);
            return action;
        }

        protected override void DecompileAction(UpdateEntityFormAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var spec = new UpdateEntityFormActionCompactConfiguration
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
            EntityCompactConversion.AddParameters(spec.Parameters, action.UpdateParameters, action, context);
            node.UpdateEntityForm = spec;
        }

        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName == nameof(UpdateEntityFormAction.LocalBusinessEntity) ? "result" : base.GetSourceKey(action, variable);

        public override void SetBranch(IAction action, string branchName, IAction target)
        {
            if (action is UpdateEntityFormAction typed && branchName == CancelBranch) typed.SecondAction = target;
            else base.SetBranch(action, branchName, target);
        }

        public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
        {
            if (action is UpdateEntityFormAction typed && typed.SecondAction is not null)
                yield return new(CancelBranch, typed.SecondAction);
        }
    }

    public sealed class DeleteEntityActionFlowNodeConverter
        : ActionFlowNodeConverter<DeleteEntityAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.DeleteEntity;

        protected override DeleteEntityAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.DeleteEntity ?? throw new ActionFlowCompilationException("deleteEntity configuration is required.");
            return new DeleteEntityAction
            {
                TargetName = spec.Target,
                TargetIdentifier = context.CompileParameter(spec.Identifier),
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                CancelOnError = spec.CancelOnError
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

        protected override DeleteEntityListAction CompileAction(ActionCompactNodeSpecification scheduled, ActionFlowCompilationContext context)
        {
            var spec = scheduled.DeleteEntityList ?? throw new ActionFlowCompilationException("deleteEntityList configuration is required.");
            return new DeleteEntityListAction
            {
                TargetName = spec.Target,
                WhereConstraints = ActionFlowConditionConversion.CompileAll(spec.Where, context),
                Skip = spec.Skip,
                Take = spec.Take,
                SkipParameter = spec.SkipParameter is null ? null : context.CompileParameter(spec.SkipParameter),
                TakeParameter = spec.TakeParameter is null ? null : context.CompileParameter(spec.TakeParameter),
                SuppressNotification = spec.SuppressNotification,
                SuppressError = spec.SuppressError,
                CancelOnError = spec.CancelOnError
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

        public override string GetSourceKey(IAction action, ActionVariableMeta variable) =>
            variable.LocalName switch
            {
                nameof(DeleteEntityListAction.SbeDeleteCount) => "deleteCount",
                nameof(DeleteEntityListAction.LocalBusinessEntityList) => "result",
                _ => base.GetSourceKey(action, variable)
            };
    }
}
