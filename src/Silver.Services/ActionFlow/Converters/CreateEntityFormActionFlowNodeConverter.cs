/*
 * Converts a create-entity-form node between its compact configuration and a
 * CreateEntityFormAction, including its list of create parameters. The action keeps a second
 * action, exposed to the flow as a branch named "cancel". SetBranch routes that branch name into
 * SecondAction, and GetBranches reports it back when it is set. The form's LocalBusinessEntity
 * output is exposed under the source key "result".
 */
using System;
using System.Collections.Generic;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow.Converters;

public sealed class CreateEntityFormActionFlowNodeConverter : ActionFlowNodeConverter<CreateEntityFormAction>
{
    /// <summary>
    /// Branch name used by both SetBranch and GetBranches. SetBranch matches it case-insensitively.
    /// </summary>
    public const string CancelBranchName = "cancel";

    public override ActionCompactNodeType NodeType => ActionCompactNodeType.CreateEntityForm;

    protected override CreateEntityFormAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        CreateEntityFormActionCompactConfiguration configuration = specification.CreateEntityForm
            ?? throw new ActionFlowCompilationException($"Create entity form action '{specification.Name}' requires a 'createEntityForm' configuration.");

        // A missing, empty or whitespace-only target is rejected because the target names the
        // entity the form creates.
        if (string.IsNullOrWhiteSpace(configuration.Target))
        {
            throw new ActionFlowCompilationException($"Create entity form action '{specification.Name}' requires a target.");
        }

        // SubmitLabel maps to FirstActionLabel and CancelLabel to SecondActionLabel, tying the
        // cancel label to the SecondAction branch.
        CreateEntityFormAction action = new CreateEntityFormAction
        {
            TargetName = configuration.Target,
            UpsertOnConfirm = configuration.UpsertOnConfirm,
            FirstActionLabel = configuration.SubmitLabel,
            SecondActionLabel = configuration.CancelLabel,
            SuppressNotification = configuration.SuppressNotification,
            SuppressError = configuration.SuppressError,
            CancelOnError = configuration.CancelOnError
        };

        // Parameters are compiled one by one and appended in order, so the action keeps the
        // compact order.
        foreach (ActionCompactParameterSpecification parameter in configuration.Parameters)
        {
            action.CreateParameters.Parameters.Add(context.CompileParameter(parameter));
        }

        return action;
    }

    protected override void DecompileAction(CreateEntityFormAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
    {
        CreateEntityFormActionCompactConfiguration configuration = new CreateEntityFormActionCompactConfiguration
        {
            Target = action.TargetName,
            UpsertOnConfirm = action.UpsertOnConfirm,
            SubmitLabel = action.FirstActionLabel,
            CancelLabel = action.SecondActionLabel,
            SuppressNotification = action.SuppressNotification,
            SuppressError = action.SuppressError,
            CancelOnError = action.CancelOnError
        };

        foreach (Models.SilverModels.SilverParameter parameter in action.CreateParameters.Parameters)
        {
            configuration.Parameters.Add(context.DecompileParameter(parameter, action));
        }

        specification.CreateEntityForm = configuration;
    }

    public override string GetSourceKey(IAction action, ActionVariableMeta variable)
    {
        if (string.Equals(variable.LocalName, "LocalBusinessEntity", StringComparison.Ordinal))
        {
            return "result";
        }

        return base.GetSourceKey(action, variable);
    }

    /// <summary>
    /// Only a CreateEntityFormAction with the branch name "cancel", in any letter case, is stored
    /// in SecondAction. Any other action or branch name goes to the base implementation.
    /// </summary>
    public override void SetBranch(IAction action, string branchName, IAction branch)
    {
        if (action is not CreateEntityFormAction createEntityForm
            || !string.Equals(branchName, CancelBranchName, StringComparison.OrdinalIgnoreCase))
        {
            base.SetBranch(action, branchName, branch);
            return;
        }

        createEntityForm.SecondAction = branch;
    }

    /// <summary>
    /// Yields at most one entry, the cancel branch, and nothing when SecondAction is null. The base
    /// branches are not included.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
    {
        if (action is CreateEntityFormAction createEntityForm && createEntityForm.SecondAction != null)
        {
            yield return new KeyValuePair<string, IAction>(CancelBranchName, createEntityForm.SecondAction);
        }
    }
}
