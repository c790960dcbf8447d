using System;
using System.Collections.Generic;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters
{
    public abstract class ActionFlowNodeConverter<TAction> : IActionFlowNodeConverter
        where TAction : class, IAction
    {
        public abstract ActionCompactNodeType NodeType { get; }

        /// <summary>
        /// Both ActionType and ActionTypes report the same single type.
        /// </summary>
        public Type ActionType => typeof(TAction);

        /// <summary>
        /// This is a lazy iterator that yields exactly one element, so callers that enumerate it
        /// see one convertible type per converter.
        /// </summary>
        public IEnumerable<Type> ActionTypes
        {
            get
            {
                yield return typeof(TAction);
            }
        }

        /// <summary>
        /// No type check is needed here, because CompileAction is declared to return TAction, which
        /// is always an IAction.
        /// </summary>
        public IAction Compile(
            ActionCompactNodeSpecification specification,
            ActionFlowCompilationContext context)
        {
            return CompileAction(specification, context);
        }

        public void Decompile(
            IAction action,
            ActionCompactNodeSpecification specification,
            ActionFlowDecompilationContext context)
        {
            if (!(action is TAction typedAction))
                throw new ActionFlowCompilationException(
                    $"Converter for '{typeof(TAction).Name}' cannot decompile '{action.GetType().Name}'.");
            DecompileAction(typedAction, specification, context);
        }

        /// <summary>
        /// Four fixed variable names map to lowercase keys, and every other variable falls back to
        /// its LocalName. For example, Variable "Error" gives "error", while Variable "Total" with
        /// LocalName "total" gives "total". The string switch matches case-sensitively, so
        /// "success" would take the fallback.
        /// </summary>
        public virtual string GetSourceKey(IAction action, ActionVariableMeta variable)
        {
            return variable.Variable switch
            {
                "Name" => "name",
                "Description" => "description",
                "Success" => "success",
                "Error" => "error",
                _ => variable.LocalName
            };
        }

        public virtual ActionVariableMeta CreateOutputSource(
            IAction action,
            ActionCompactOutputSpecification output)
        {
            // Null means the converter supplies no output source for the given output.
            return null;
        }

        /// <summary>
        /// By default every branch name is refused. Subclasses accept their own names and pass any
        /// others here, so unknown names still throw.
        /// </summary>
        public virtual void SetBranch(IAction action, string branchName, IAction branch)
        {
            throw new ActionFlowCompilationException(
                $"Action type '{NodeType}' does not support branch '{branchName}'.");
        }

        public virtual IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
        {
            // With no override, an action reports no extra branches.
            yield break;
        }

        protected abstract TAction CompileAction(
            ActionCompactNodeSpecification specification,
            ActionFlowCompilationContext context);

        protected abstract void DecompileAction(
            TAction action,
            ActionCompactNodeSpecification specification,
            ActionFlowDecompilationContext context);
    }
}
