using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters;

public interface IActionFlowNodeConverter
{
    ActionCompactNodeType NodeType { get; }

    Type ActionType { get; }

    IEnumerable<Type> ActionTypes { get; }

    IAction Compile(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context);

    void Decompile(IAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context);

    string GetSourceKey(IAction action, ActionVariableMeta variable);

    ActionVariableMeta CreateOutputSource(IAction action, ActionCompactOutputSpecification output);

    /// <summary>
    /// Branches are keyed by name, and GetBranches returns name and child action pairs.
    /// </summary>
    void SetBranch(IAction action, string branchName, IAction branch);

    IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action);
}
