using System;
using System.Collections.Generic;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters
{
    public sealed class ReturnActionFlowNodeConverter : ActionFlowNodeConverter<ReturnAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.Return;

        protected override ReturnAction CompileAction(
            ActionCompactNodeSpecification specification,
            ActionFlowCompilationContext context)
        {
            // A node without a 'return' block fails here. Unlike the If converter, the message
            // does not include the node name.
            var configuration = specification.Return ?? throw new ActionFlowCompilationException("return configuration is required.");
            var action = new ReturnAction();
            foreach (var value in configuration.Values)
            {
                // The new meta is built with the action itself, and it gets an ID from the
                // context's generator, not one from the specification.
                action.ReturnParameters.Add(new ActionVariableDynamicMeta(action)
                {
                    ID = context.IdGenerator.NewId(),
                    Name = value.Name,
                    Type = value.Type,
                    IsRequired = value.Required,
                    BusinessEntityName = value.BusinessEntityName,
                    Parameter = context.CompileParameter(value.Value)
                });
            }
            return action;
        }

        protected override void DecompileAction(
            ReturnAction action,
            ActionCompactNodeSpecification specification,
            ActionFlowDecompilationContext context)
        {
            var configuration = new ReturnActionCompactConfiguration();
            foreach (var value in action.ReturnParameters)
            {
                configuration.Values.Add(new ReturnValueCompactSpecification
                {
                    Name = value.Name,
                    Type = value.Type.GetValueOrDefault(),
                    Required = value.IsRequired,
                    BusinessEntityName = value.BusinessEntityName,
                    Value = context.DecompileParameter(value.Parameter, action)
                });
            }
            specification.Return = configuration;
        }
    }

    public sealed class ConfirmActionFlowNodeConverter : ActionFlowNodeConverter<ConfirmAction>
    {
        /// <summary>
        /// SetBranch compares this name with ==, which is ordinal and case-sensitive, so "Cancel"
        /// falls through to the base and throws. The If converter's branch name ignores case.
        /// </summary>
        public const string CancelBranch = "cancel";

        public override ActionCompactNodeType NodeType => ActionCompactNodeType.Confirm;

        protected override ConfirmAction CompileAction(
            ActionCompactNodeSpecification specification,
            ActionFlowCompilationContext context)
        {
            // A missing 'confirm' block throws before any part of the action is built.
            var configuration = specification.Confirm ?? throw new ActionFlowCompilationException("confirm configuration is required.");
            // Only the labels are set here. SecondAction is assigned later through SetBranch.
            return new ConfirmAction
            {
                Title = context.CompileParameter(configuration.Title),
                Message = context.CompileParameter(configuration.Message),
                ConfirmButtonStyle = ActionFlowConversion.CompileButton(configuration.ConfirmButton),
                DiscardButtonStyle = ActionFlowConversion.CompileButton(configuration.DiscardButton),
                FirstActionLabel = configuration.ConfirmLabel,
                SecondActionLabel = configuration.DiscardLabel
            };
        }

        protected override void DecompileAction(
            ConfirmAction action,
            ActionCompactNodeSpecification specification,
            ActionFlowDecompilationContext context)
        {
            // This replaces any Confirm configuration already present on the specification.
            specification.Confirm = new ConfirmActionCompactConfiguration
            {
                Title = context.DecompileParameter(action.Title, action),
                Message = context.DecompileParameter(action.Message, action),
                ConfirmButton = ActionFlowConversion.DecompileButton(action.ConfirmButtonStyle),
                DiscardButton = ActionFlowConversion.DecompileButton(action.DiscardButtonStyle),
                ConfirmLabel = action.FirstActionLabel,
                DiscardLabel = action.SecondActionLabel
            };
        }

        public override void SetBranch(IAction action, string branchName, IAction branch)
        {
            // Any other name, or a non-ConfirmAction, goes to the base, which refuses it.
            if (action is ConfirmAction confirm && branchName == CancelBranch)
                confirm.SecondAction = branch;
            else
                base.SetBranch(action, branchName, branch);
        }

        public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
        {
            // Yields the single "cancel" pair only when SecondAction is set, and nothing
            // otherwise.
            if (action is ConfirmAction confirm && confirm.SecondAction != null)
                yield return new KeyValuePair<string, IAction>(CancelBranch, confirm.SecondAction);
        }
    }

}
