/*
 * Runs the individual kinds of workflow action for the partial ActionHandler: constraint checks,
 * user prompts (input, confirm, alert), entity and entity-list updates and deletes, navigation,
 * and an entity-list fetch. Most runners follow one pattern. They log the start and resolve
 * parameter values against the action. They do their work inside a try that rethrows
 * OutgoingAuthorizationProblemException and turns any other exception into an action failure. Then
 * they publish local variables, may pause at a post-action breakpoint, map variables onto the next
 * action and continue through RunAction. Prompt runners hand a TaskCompletionSource to an event
 * subscriber and wait until the subscriber completes it. BreakpointResult is shared state that
 * carries step-over from one action to the next.
 */
namespace Silver.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.Extensions.DependencyInjection;
    using Silver.BusinessControllers;
    using Silver.BusinessEntities;
    using Silver.Configuration;
    using Silver.Core;
    using Silver.Models;
    using Silver.Models.Actions;
    using Silver.Models.EditModel;
    using Silver.Models.EditModel.CopyAction;
    using Silver.Models.SilverModels;
    using Silver.Security;

    /// <summary>
    /// Provides handling for actions executed within the application.
    /// </summary>
    public partial class ActionHandler
    {
        /// <summary>
        /// The evaluate if action.
        /// </summary>
        /// <param name="action">
        /// The action.
        /// </param>
        /// <param name="constraints">
        /// The constraints.
        /// </param>
        private bool EvaluateIfAction(IAction action, IEnumerable<ConstraintsEditModel> constraints)
        {
            // Collections are OR-ed and the constraints inside one collection are AND-ed. For
            // example, with collections [A, B] and [C], if B fails the first collection is
            // dropped, and the check passes if C passes.
            try
            {
                // Computed before the loop so that a sequence that is empty, or whose collections
                // are all empty, returns true. A collection with zero constraints keeps
                // canContinue true, so it satisfies the whole check even when another collection
                // fails.
                var hasConstraint = constraints.Any(x => x.Constraint.Count > 0);
                var constraintOk = false;
                foreach (var constraintCollection in constraints)
                {
                    var canContinue = true;
                    foreach (var constraint in constraintCollection.Constraint)
                    {
                        // Both sides are resolved against the action on every evaluation and
                        // written back onto the constraint objects, together with Result.
                        constraint.PropertyValue = this.GetParameterValue(constraint.PropertyParameter, action);
                        constraint.ParamValue = this.GetParameterValue(constraint.PropertyValueParameter, action);
                        constraint.Result = this.valueEvaluatorService.EvaluateCondition(constraint);
                        // The first failing constraint ends its collection, so later constraints
                        // in that collection are not evaluated and keep whatever values they held
                        // before.
                        if (!constraint.Result)
                        {
                            canContinue = false;
                            break;
                        }
                    }

                    if (canContinue)
                    {
                        constraintOk = true;
                        break;
                    }
                }

                // Passes when nothing was constrained or when at least one collection fully held.
                return !hasConstraint || constraintOk;
            }
            catch (OutgoingAuthorizationProblemException)
            {
                // Authorization problems propagate to the caller. Any other exception makes the
                // condition count as not met.
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The run input action.
        /// </summary>
        /// <param name="inputAction">
        /// The input action.
        /// </param>
        private async Task RunInputAction(InputAction inputAction)
        {
            // Stays false if an exception occurs before the prompt completes, which sends control
            // to SecondAction below.
            var result = false;
            try
            {
                await this.LogDebug(inputAction, ActionLogPoint.ActionStart);
                await Task.Delay(100);
                // The label is resolved twice, once into the display text and once into
                // Label.Result.
                inputAction.LabelDisplay = this.GetParameterValue(inputAction.Label, inputAction);
                inputAction.Label.Result = this.GetParameterValue(inputAction.Label, inputAction);
                foreach (var inputParameter in inputAction.InputParameters)
                {
                    inputParameter.PlaceHolder.Result = this.GetParameterValue(inputParameter.PlaceHolder, inputAction);
                    inputParameter.Label.Result = this.GetParameterValue(inputParameter.Label, inputAction);
                    // For Parameter inputs, the current InputValue is turned into a string and
                    // resolved as an expression. Other input types take their value from
                    // PredefinedValue. A null InputValue throws here, and the catch below records
                    // that as the action's error.
                    if (inputParameter.InputType == InputActionTypes.Parameter)
                    {
                        inputParameter.InputValue = this.valueEvaluatorService
                            .GetParameterValue(inputParameter.InputValue.ToString(), inputAction);
                    }
                    else
                    {
                        inputParameter.InputValue = this.GetParameterValue(inputParameter.PredefinedValue, inputAction);
                    }
                    this.LogDebug(
                        inputAction,
                        ActionLogPoint.ActionEnd,
                        $"Parameter {inputParameter.Name} {inputParameter.InputValue}");
                }

                // The subscriber must complete the source with true for submitted or false for
                // cancelled. With no subscriber, the invoke does nothing and this await does not
                // finish on its own.
                var taskCompletionSource = new TaskCompletionSource<bool>();
                this.OnInputRequest?.Invoke(inputAction, taskCompletionSource, this.CancellationTokenSource);
                result = await taskCompletionSource.Task;
                if (!result)
                {
                    // A cancelled prompt is a failure, but the chain goes on and SecondAction runs
                    // after it.
                    this.SetActionFailure(inputAction, "Input was cancelled.");
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Records the error directly on the action. result stays false, so the cancel path
                // is taken.
                inputAction.SuccessStatus = false;
                inputAction.ErrorMessage = ex.Message;
            }

            // Create local variables for the action
            foreach (var localVariablesMeta in inputAction.GetLocalVariables())
            {
                // Runs outside the try, so local variables are published even after a failure or
                // cancellation.
                var localVariable = this.GetMappedVariable(inputAction, localVariablesMeta, OperationParameterTypes.Local);

                // Reserved names copy action metadata or the outcome. Every other local name is
                // expected to match the Name of an input parameter, whose value becomes the
                // variable.
                switch (localVariablesMeta.LocalName)
                {
                    case "ActionName":
                        localVariable.Variable = inputAction.Name;
                        break;
                    case "ActionDescription":
                        localVariable.Variable = inputAction.Description;
                        break;
                    case "Error":
                        localVariable.Variable = inputAction.ErrorMessage;
                        break;
                    case "Success":
                        localVariable.Variable = inputAction.SuccessStatus;
                        break;
                    default:
                        var inputParam = inputAction.InputParameters.FirstOrDefault(x => x.Name == localVariablesMeta.LocalName);
                        // File inputs arrive as a Dictionary<string, byte[]>. Single-file types
                        // take only the bytes of the first entry, so with two uploaded files just
                        // the first is kept. An empty dictionary or a value of another type leaves
                        // Variable unset.
                        if (localVariable.Type == ActionVariableTypes.FormFile
                            || localVariable.Type == ActionVariableTypes.FormPictureFile)
                        {
                            var files = inputParam.InputValue as Dictionary<string, byte[]>;
                            if (files != null && files.Count > 0)
                            {
                                localVariable.Variable = files.First().Value;
                            }
                        }
                        else if (localVariable.Type == ActionVariableTypes.FormFileCollection)
                        {
                            var files = inputParam.InputValue as Dictionary<string, byte[]>;
                            if (files != null && files.Count > 0)
                            {
                                localVariable.Variable = files;
                            }
                        }
                        else
                        {
                            localVariable.Variable = inputParam.InputValue;
                        }
                        break;
                }

                // Added after the switch, so each meta produces a local variable even when its
                // value stayed unset.
                inputAction.LocalVariables.Add(localVariable);
            }

            // Incoming variables are mapped the same way on both branches; only the target
            // differs. Action follows a submit, and SecondAction follows a cancel or error.
            IAction nextAction;
            // Process the action until is finished
            if (result)
            {
                await this.MapIncomingVariables(inputAction);
                nextAction = inputAction.Action;
            }
            else
            {
                await this.MapIncomingVariables(inputAction);
                nextAction = inputAction.SecondAction;
            }

            // Pauses when the action asks for a post-action breakpoint or the previous breakpoint
            // chose step-over. Storing the returned result lets stepping continue through the
            // chain.
            if (inputAction.PostActionBreakpoint ||
                this.BreakpointResult == BreakpointResult.StepOver)
            {
                this.BreakpointResult = await this.HitBreakPoint(inputAction, BreakpointPosition.After);
            }

            await this.RunAction(nextAction);
        }

        /// <summary>
        /// The run confirm action.
        /// </summary>
        /// <param name="confirmAction">
        /// The action.
        /// </param>
        private async Task RunConfirmAction(ConfirmAction confirmAction)
        {
            // No try block here, so any exception from resolving values or from the event
            // propagates to the caller.
            await this.LogDebug(confirmAction, ActionLogPoint.ActionStart);
            await Task.Delay(100);
            confirmAction.Message.Result = this.GetParameterValue(confirmAction.Message, confirmAction);
            confirmAction.Title.Result = this.GetParameterValue(confirmAction.Title, confirmAction);
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // Invoked without a null check, so a confirm subscriber must be attached before this
            // runs.
            this.OnConfirmRequest.Invoke(confirmAction, taskCompletionSource, this.CancellationTokenSource);
            var result = await taskCompletionSource.Task;
            if (!result)
            {
                this.SetActionFailure(confirmAction, "Confirmation was cancelled.");
            }
            // The breakpoint comes before branching, and no incoming variables are mapped before
            // the next action runs.
            if (confirmAction.PostActionBreakpoint ||
                this.BreakpointResult == BreakpointResult.StepOver)
            {
                this.BreakpointResult = await this.HitBreakPoint(confirmAction, BreakpointPosition.After);
            }

            // true runs Action and false runs SecondAction, after SetActionFailure has marked the
            // cancellation.
            if (result)
            {
                await this.RunAction(confirmAction.Action);
            }
            else
            {
                await this.RunAction(confirmAction.SecondAction);
            }
        }

        /// <summary>
        /// The run alert action.
        /// </summary>
        /// <param name="alertAction">
        /// The action.
        /// </param>
        private async Task RunAlertAction(AlertAction alertAction)
        {
            await this.LogDebug(alertAction, ActionLogPoint.ActionStart);
            await Task.Delay(100);
            alertAction.Message.Result = this.GetParameterValue(alertAction.Message, alertAction);
            alertAction.Title.Result = this.GetParameterValue(alertAction.Title, alertAction);
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // Raises the same confirm event as RunConfirmAction, with the alert as its action.
            this.OnConfirmRequest.Invoke(alertAction, taskCompletionSource, this.CancellationTokenSource);
            // The awaited result only holds the chain until the subscriber finishes. Action
            // follows whatever the value.
            var result = await taskCompletionSource.Task;
            if (alertAction.PostActionBreakpoint ||
                this.BreakpointResult == BreakpointResult.StepOver)
            {
                this.BreakpointResult = await this.HitBreakPoint(alertAction, BreakpointPosition.After);
            }

            await this.RunAction(alertAction.Action);
        }

        /// <summary>
        /// Updates an entity for the update action.
        /// </summary>
        /// <param name="updateEntityAction">
        /// The update entity action.
        /// </param>
        private async Task RunUpdateAction(UpdateEntityAction updateEntityAction)
        {
            await this.LogDebug(updateEntityAction, ActionLogPoint.ActionStart);
            // Declared outside the try so that LocalBusinessEntity can still be set after a
            // failure, in which case it may be null.
            IBusinessEntity be = null;
            try
            {
                // Parameter values are resolved before the target entity is looked up.
                this.MapUpdateParameters(updateEntityAction.UpdateParameters, updateEntityAction);
                // Looks for the business-entity variable produced by the source action identified
                // by TargetId.
                var sbeAv = this.GetAvailableSourceBySourceActionID(updateEntityAction, updateEntityAction.TargetId, ActionVariableTypes.BusinessEntity);
                be = sbeAv?.Variable as IBusinessEntity;
                if (be == null)
                {
                    throw new InvalidOperationException("The entity to update was not available.");
                }

                // Properties are set on the entity in place before it is saved.
                this.SetSbeProperties(updateEntityAction.UpdateParameters, be);
                var result = await this.controllerService.UpdateSbeWithResultAsync(be, updateEntityAction.SuppressNotification, updateEntityAction.SuppressError);
                if (result.Result != SilverActionResult.SilverActionsResults.Success)
                {
                    // All error messages are joined with ", ". Errors "A" and "B" give "A, B".
                    this.SetActionFailure(updateEntityAction, string.Join(", ", result.Errors.Select(error => error.Message)));
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception exception)
            {
                this.SetActionFailure(updateEntityAction, exception.Message);
            }

            // Create local variables for the action
            var typedResult = updateEntityAction.LocalVariables.FirstOrDefault(variable => variable.LocalName == "LocalBusinessEntity");
            // Only an existing LocalBusinessEntity variable is updated; none is created here.
            if (typedResult != null)
            {
                typedResult.Variable = be;
            }

            // When Action is set, MapIncomingVariables below calls FinalizeActionOutputs on this
            // action again.
            this.FinalizeActionOutputs(updateEntityAction);

            // Process the action until is finished
            if (updateEntityAction.Action != null)
            {
                await this.LogDebug(updateEntityAction, ActionLogPoint.IncomingVariableMapStart);
                // Uses the synchronous two-argument overload, which passes variables straight to
                // Action. With no Action set, this runner neither hits the breakpoint nor runs
                // anything further.
                this.MapIncomingVariables(updateEntityAction, updateEntityAction.Action);
                await this.LogDebug(updateEntityAction, ActionLogPoint.IncomingVariableMapEnd);
                if (updateEntityAction.PostActionBreakpoint ||
                    this.BreakpointResult == BreakpointResult.StepOver)
                {
                    this.BreakpointResult = await this.HitBreakPoint(updateEntityAction, BreakpointPosition.After);
                }

                await this.RunAction(updateEntityAction.Action);
            }
        }

        /// <summary>
        /// The run update list action.
        /// </summary>
        /// <param name="updateEntityListAction">
        /// The update entity list action.
        /// </param>
        private async Task RunUpdateListAction(UpdateEntityListAction updateEntityListAction)
        {
            await this.LogDebug(updateEntityListAction, ActionLogPoint.ActionStart);

            try
            {
                this.MapUpdateParameters(updateEntityListAction.UpdateParameters, updateEntityListAction);
                // The list is taken from the source named by TargetID. If there is none, the
                // action's own LocalBusinessEntityList variable is used.
                var sbelAv = this.GetAvailableSourceByID(updateEntityListAction, updateEntityListAction.TargetID)
                    ?? updateEntityListAction.LocalVariables.FirstOrDefault(x => x.LocalName == "LocalBusinessEntityList");
                var sbel = sbelAv?.Variable as SilverBusinessEntityList;
                if (sbel == null)
                {
                    throw new InvalidOperationException("The entity list to update was not available.");
                }

                // Entities are saved one at a time. The first unsuccessful save stops the loop, so
                // entities before it stay saved and those after it are left untouched.
                foreach (var sbe in sbel)
                {
                    this.SetSbeProperties(updateEntityListAction.UpdateParameters, sbe.Data);
                    var result = await this.controllerService.UpdateSbeWithResultAsync(sbe.Data, updateEntityListAction.SuppressNotification, updateEntityListAction.SuppressError);
                    if (result.Result != SilverActionResult.SilverActionsResults.Success)
                    {
                        this.SetActionFailure(updateEntityListAction, string.Join(", ", result.Errors.Select(error => error.Message)));
                        break;
                    }
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                this.SetActionFailure(updateEntityListAction, e.Message);
            }

            // Create local variables for the action
            foreach (var localVariablesMeta in updateEntityListAction.GetLocalVariables())
            {
                // Only Error and Success metas produce local variables. The Add is inside each
                // case, so every other meta is skipped.
                var localVariable = new ActionVariable(
                    updateEntityListAction,
                    localVariablesMeta,
                    OperationParameterTypes.Local);
                switch (localVariablesMeta.LocalName)
                {
                    case "Error":
                        localVariable.Variable = updateEntityListAction.ErrorMessage;
                        updateEntityListAction.LocalVariables.Add(localVariable);
                        continue;
                    case "Success":
                        localVariable.Variable = updateEntityListAction.SuccessStatus;
                        updateEntityListAction.LocalVariables.Add(localVariable);
                        continue;
                }
            }

            // Process the action until is finished
            if (updateEntityListAction.PostActionBreakpoint ||
                this.BreakpointResult == BreakpointResult.StepOver)
            {
                this.BreakpointResult = await this.HitBreakPoint(updateEntityListAction, BreakpointPosition.After);
            }

            // Here variables are mapped after the breakpoint, whereas RunUpdateAction maps them
            // before it.
            await this.MapIncomingVariables(updateEntityListAction);
            await this.RunAction(updateEntityListAction.Action);
        }

        /// <summary>
        /// The run delete entity list action.
        /// </summary>
        /// <param name="deleteEntityListAction">
        /// The delete entity list action.
        /// </param>
        private async Task RunDeleteEntityListAction(DeleteEntityListAction deleteEntityListAction)
        {
            try
            {
                await this.LogDebug(deleteEntityListAction, ActionLogPoint.ActionStart);
                // Reads only the action's own LocalBusinessEntityList variable, with no lookup by
                // target id.
                var sbelAv = deleteEntityListAction.LocalVariables.FirstOrDefault(x => x.LocalName == "LocalBusinessEntityList");
                var sbel = sbelAv?.Variable as SilverBusinessEntityList;
                if (sbel == null)
                {
                    throw new InvalidOperationException("The entity list to delete was not available.");
                }

                // Every delete is started before any is awaited, so the deletes run concurrently.
                // If one task throws, WhenAll rethrows and the catch below records that message.
                var taskList = new List<Task<SilverActionResult>>();
                foreach (var sbe in sbel)
                {
                    var task = this.controllerService.DeleteSbeAsync(sbe.Data, null, deleteEntityListAction.SuppressNotification, deleteEntityListAction.SuppressError);
                    taskList.Add(task);
                }

                var results = await Task.WhenAll(taskList);
                // Only results marked Error contribute messages, and the messages of all failing
                // deletes are joined into one failure.
                var errors = results.Where(result => result.Result == SilverActionResult.SilverActionsResults.Error)
                    .SelectMany(result => result.Errors).Select(error => error.Message).ToList();
                if (errors.Count > 0)
                {
                    this.SetActionFailure(deleteEntityListAction, string.Join(", ", errors));
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                this.SetActionFailure(deleteEntityListAction, e.Message);
            }

            // Create local variables for the action
            foreach (var localVariablesMeta in deleteEntityListAction.GetLocalVariables())
            {
                var localVariable = new ActionVariable(
                    deleteEntityListAction,
                    localVariablesMeta,
                    OperationParameterTypes.Local);
                switch (localVariablesMeta.LocalName)
                {
                    case "Error":
                        localVariable.Variable = deleteEntityListAction.ErrorMessage;
                        deleteEntityListAction.LocalVariables.Add(localVariable);
                        continue;
                    case "Success":
                        localVariable.Variable = deleteEntityListAction.SuccessStatus;
                        deleteEntityListAction.LocalVariables.Add(localVariable);
                        continue;
                }
            }

            // Process the action until is finished
            if (deleteEntityListAction.PostActionBreakpoint ||
                this.BreakpointResult == BreakpointResult.StepOver)
            {
                this.BreakpointResult = await this.HitBreakPoint(deleteEntityListAction, BreakpointPosition.After);
            }

            await this.MapIncomingVariables(deleteEntityListAction);
            await this.RunAction(deleteEntityListAction.Action);
        }

        /// <summary>
        /// The run navigation action.
        /// </summary>
        /// <param name="navigationAction">
        /// The navigation action.
        /// </param>
        private async Task RunNavigationAction(NavigationAction navigationAction)
        {
            await this.LogDebug(navigationAction, ActionLogPoint.ActionStart);
            // The whole navigation, including the breakpoint wait, runs inside Task.Run, which
            // this method awaits.
            await Task.Run(async () =>
            {
                // When a BusinessEntity is set, the navigation text is resolved as a Url-type
                // parameter against that entity. Otherwise it is resolved against the action.
                var parsedUrl = this.BusinessEntity != null
                    ? this.valueEvaluatorService.GetParameterValue(new SilverParameter
                    {
                        Value = navigationAction.Navigation,
                        ParameterType = SilverParameterType.Url,
                    }, this.BusinessEntity)
                    : this.valueEvaluatorService.GetParameterValue(
                        navigationAction.Navigation,
                        navigationAction);
                var navManager = this.ServiceProvider.GetRequiredService<NavigationManager>();
                if (navigationAction.PostActionBreakpoint ||
                    this.BreakpointResult == BreakpointResult.StepOver)
                {
                    // The breakpoint is hit before navigating, so the page has not changed while
                    // the run is paused.
                    this.BreakpointResult = await this.HitBreakPoint(navigationAction, BreakpointPosition.After);
                }

                // No following action is started from this runner.
                navManager.NavigateTo(parsedUrl);
            });
        }

        /// <summary>
        /// The map incoming variables.
        /// </summary>
        /// <param name="parentAction">
        /// The parent action.
        /// </param>
        /// <param name="childAction">
        /// The child action.
        /// </param>
        private void MapIncomingVariables(IAction parentAction, IAction childAction)
        {
            // Outputs are finalized first so that the local variables read below hold their final
            // values.
            this.FinalizeActionOutputs(parentAction);
            // Each cascaded meta is matched to the parent's local variable of the same name. Metas
            // without a matching local are skipped.
            foreach (var avm in parentAction.OutgoingCascadedVariablesMeta)
            {
                var localVariable = parentAction.LocalVariables.FirstOrDefault(x => x.LocalName == avm.LocalName);
                if (localVariable == null)
                {
                    continue;
                }

                // A field-value variable holds a DataRow, and the meta's Variable names a column.
                // With column "Price", dr["Price"] is cascaded. A row without that column adds
                // nothing. A null field-value variable falls to the else branch and cascades null.
                if (localVariable.Type == ActionVariableTypes.BusinessEntityFieldValue
                    && localVariable.Variable != null)
                {
                    if (localVariable.Variable is DataRow dr
                        && dr.Table.Columns.Contains(avm.Variable))
                    {
                        var variable = new ActionVariable(parentAction, avm, OperationParameterTypes.Cascaded)
                        {
                            Variable = dr[avm.Variable],
                        };
                        parentAction.OutgoingCascadedVariables.Add(variable);
                    }
                }
                else
                {
                    var variable = new ActionVariable(parentAction, avm, OperationParameterTypes.Cascaded)
                    {
                        Variable = localVariable.Variable
                    };
                    parentAction.OutgoingCascadedVariables.Add(variable);
                }
            }

            // The child's incoming lists are replaced, so values mapped by any earlier pass are
            // dropped.
            childAction.IncomingVariable = new List<ActionVariable>();
            childAction.IncomingCascadedVariables = new List<ActionVariable>();
            foreach (var avm in parentAction.OutgoingVariablesMeta)
            {
                // Plain outgoing variables are mapped with the "Parameter" type. Cascaded metas
                // are mapped again below with the Cascaded type.
                var newMapped = this.GetMappedVariable(parentAction, avm, "Parameter");

                childAction.IncomingVariable.Add(newMapped);
            }

            foreach (var avm in parentAction.OutgoingCascadedVariablesMeta)
            {
                var newMapped = this.GetMappedVariable(parentAction, avm, OperationParameterTypes.Cascaded);

                childAction.IncomingCascadedVariables.Add(newMapped);
            }

            // The parent's own incoming cascaded values are appended, so cascaded values travel
            // down the chain. In A to B to C, C receives B's cascaded values plus those B received
            // from A.
            childAction.IncomingCascadedVariables.AddRange(parentAction.IncomingCascadedVariables);
        }

        /// <summary>
        /// The pre run action.
        /// </summary>
        /// <param name="getEntityListAction">
        /// The get entity list action.
        /// </param>
        private async Task PreRunAction(GetEntityListAction getEntityListAction)
        {
            await this.LogDebug(getEntityListAction, ActionLogPoint.ActionStart);

            var count = 0;
            var resultFound = false;
            var failedMessage = string.Empty;
            SilverBusinessEntityList result = null;

            try
            {
                // Local variables are reset on each run so that values from a previous run do not
                // remain.
                getEntityListAction.LocalVariables = new List<ActionVariable>();
                var searchFieldModels = new List<SearchFieldModel>();
                // Each where constraint becomes a search field with its value resolved against the
                // action, keeping the constraint's operator and property name.
                foreach (var constraint in getEntityListAction.WhereConstraints.Constraint)
                {
                    var value = this.GetParameterValue(constraint.PropertyValueParameter, getEntityListAction);
                    searchFieldModels.Add(new SearchFieldModel
                    {
                        Operator = constraint.Operator,
                        PropertyName = constraint.PropertyName,
                        Value = value
                    });
                }

                // Skip and Take each pass both the parameter and the fixed property to
                // ResolvePaginationValue, together with their names.
                var skip = this.ResolvePaginationValue(
                    getEntityListAction.SkipParameter,
                    getEntityListAction.Skip,
                    getEntityListAction,
                    "Skip",
                    true);
                var take = this.ResolvePaginationValue(
                    getEntityListAction.TakeParameter,
                    getEntityListAction.Take,
                    getEntityListAction,
                    "Take",
                    true);

                result = await this.controllerService.GetSbelAsync(
                    getEntityListAction.TargetName,
                    searchFieldModels,
                    null,
                    null,
                    skip,
                    take);
                // A null or empty list counts as not found, and count then stays 0.
                resultFound = result != null && result.Count > 0;
                getEntityListAction.ResultFoundStatus = resultFound;
                if (resultFound)
                {
                    count = result.Count;
                }
                else if (this.controllerService.Errors.Count > 0)
                {
                    // A failure is set only when nothing was found and the controller recorded
                    // errors; the first error's message is used. An empty result without errors is
                    // not a failure.
                    failedMessage =
                        this.controllerService.Errors.FirstOrDefault()?.Message;
                    this.SetActionFailure(getEntityListAction, failedMessage);
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                this.SetActionFailure(getEntityListAction, e.Message);
            }

            // Each meta yields a local variable. Unrecognised names get null, and ResultCount is 0
            // when nothing was found.
            foreach (var localVariablesMeta in getEntityListAction.GetLocalVariables())
            {
                var localVariable = new ActionVariable(
                    getEntityListAction,
                    localVariablesMeta,
                    OperationParameterTypes.Local);
                localVariable.Variable = localVariablesMeta.LocalName switch
                {
                    "ActionName" => getEntityListAction.Name,
                    "ActionDescription" => getEntityListAction.Description,
                    "TargetName" => getEntityListAction.TargetName,
                    "ResultCount" => count,
                    "ResultFound" => getEntityListAction.ResultFoundStatus,
                    "FailedMessage" => failedMessage,
                    "LocalBusinessEntityList" => result,
                    "Success" => getEntityListAction.SuccessStatus,
                    "Error" => getEntityListAction.ErrorMessage,
                    _ => null,
                };
                getEntityListAction.LocalVariables.Add(localVariable);
            }
        }
    }
}
