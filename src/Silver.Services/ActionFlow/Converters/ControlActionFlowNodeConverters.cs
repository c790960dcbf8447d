using System.Collections.Generic;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters
{
    public sealed class WhileLoopActionFlowNodeConverter
        : ActionFlowNodeConverter<WhileLoopAction>
    {
        /// <summary>
        /// Branch name that SetBranch and GetBranches match against. The body is stored in
        /// SecondAction, and the exit path uses the first-action slot.
        /// </summary>
        public const string BodyBranch = "body";
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.WhileLoop;

        protected override WhileLoopAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.WhileLoop ?? throw new ActionFlowCompilationException("whileLoop configuration is required.");
            var action = new WhileLoopAction { FirstActionLabel = configuration.ExitLabel, SecondActionLabel = configuration.BodyLabel };
            // Each group in Any becomes one OrConstraint entry, built from that group's All list.
            // For example, groups [a, b] and [c] give two entries: the first compiled from a and
            // b, the second from c.
            foreach (var group in configuration.Any) action.OrConstraint.Add(ActionFlowConditionConversion.CompileAll(group.All, context));
            return action;
        }

        protected override void DecompileAction(WhileLoopAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context)
        {
            var configuration = new WhileLoopActionCompactConfiguration { ExitLabel = action.FirstActionLabel, BodyLabel = action.SecondActionLabel };
            // Mirrors the compile loop one group at a time, so the order of OrConstraint entries
            // and the number of groups survive a round trip.
            foreach (var group in action.OrConstraint) configuration.Any.Add(ActionFlowConditionConversion.DecompileAll(group, action, context));
            node.WhileLoop = configuration;
        }

        public override void SetBranch(IAction action, string branchName, IAction target)
        {
            // Only the exact name "body" on a WhileLoopAction is handled here. Other names, or
            // actions of another type, go to the base implementation.
            if (action is WhileLoopAction typed && branchName == BodyBranch) typed.SecondAction = target;
            else base.SetBranch(action, branchName, target);
        }

        public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
        {
            // Yields at most one pair, and nothing when no body is attached. The base converter's
            // branches are not added to this sequence.
            if (action is WhileLoopAction typed && typed.SecondAction is not null) yield return new(BodyBranch, typed.SecondAction);
        }
    }

    public sealed class LoopActionFlowNodeConverter
        : ActionFlowNodeConverter<LoopAction>
    {
        public const string BodyBranch = "body";
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.Loop;

        protected override LoopAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.Loop ?? throw new ActionFlowCompilationException("loop configuration is required.");
            var target = context.ResolveAlias(configuration.TargetAlias);
            return new LoopAction { LoopTarget = target.ID, LoopType = configuration.Type, FirstActionLabel = configuration.ExitLabel, SecondActionLabel = configuration.BodyLabel };
        }

        protected override void DecompileAction(LoopAction action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context) =>
            node.Loop = new LoopActionCompactConfiguration { TargetAlias = context.ResolveAliasById(action, action.LoopTarget), Type = action.LoopType, ExitLabel = action.FirstActionLabel, BodyLabel = action.SecondActionLabel };

        public override void SetBranch(IAction action, string branchName, IAction target)
        {
            // Same routing as the while-loop converter: "body" sets SecondAction and everything
            // else goes to the base.
            if (action is LoopAction typed && branchName == BodyBranch) typed.SecondAction = target;
            else base.SetBranch(action, branchName, target);
        }

        public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
        {
            // Yields only the body branch, and only when SecondAction is set.
            if (action is LoopAction typed && typed.SecondAction is not null) yield return new(BodyBranch, typed.SecondAction);
        }
    }

    public sealed class BreakLoopActionFlowNodeConverter
        : ActionFlowNodeConverter<BreakLoop>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.BreakLoop;
        protected override BreakLoop CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.BreakLoop ?? throw new ActionFlowCompilationException("breakLoop configuration is required.");
            // The loop is named in the compact form but stored as an action id, which
            // ResolveActionId supplies.
            return new BreakLoop { LoopTarget = context.ResolveActionId(configuration.LoopName) };
        }

        protected override void DecompileAction(BreakLoop action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context) =>
            node.BreakLoop = new LoopControlActionCompactConfiguration { LoopName = string.IsNullOrWhiteSpace(action.LoopTarget) ? null : context.ResolveActionName(action.LoopTarget) };
    }

    public sealed class ContinueLoopActionFlowNodeConverter
        : ActionFlowNodeConverter<ContinueLoop>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.ContinueLoop;
        protected override ContinueLoop CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.ContinueLoop ?? throw new ActionFlowCompilationException("continueLoop configuration is required.");
            return new ContinueLoop { LoopTarget = context.ResolveActionId(configuration.LoopName) };
        }

        protected override void DecompileAction(ContinueLoop action, ActionCompactNodeSpecification node, ActionFlowDecompilationContext context) =>
            node.ContinueLoop = new LoopControlActionCompactConfiguration { LoopName = string.IsNullOrWhiteSpace(action.LoopTarget) ? null : context.ResolveActionName(action.LoopTarget) };
    }
}
