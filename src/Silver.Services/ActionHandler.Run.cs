/*
 * Runs one action of an action graph and, for several action types, awaits the next action through
 * a recursive call. RunAction first finalizes the graph parent's outputs and may stop the chain if
 * that parent failed with cancel-on-error set. It then resets this action's outputs, runs a
 * type-specific pre-run step, maps incoming variables and dispatches to a type-specific run
 * method, with debugger breakpoints and debug logging around these steps. When an authorization
 * problem is caught, the action may be resolved and rerun once; any other failure marks it failed,
 * logs it and cancels execution. ResetActionOutputs, SetActionFailure and FinalizeActionOutputs
 * maintain the Success, Done, Error, ResultFound and generated count local variables that later
 * actions read.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.Actions.Graph;
using Silver.Security;
using Silver.Services.Authorizations;
using System.Threading;

namespace Silver.Services
{
    public partial class ActionHandler
    {
        async Task RunAction(IAction? action)
        {
            // Holds the graph parent only when the action is a node whose Parent is an IAction; it
            // is used only for the cancel-on-error check below.
            IAction parentAction = null;
            try
            {
                // A null action ends a chain: nothing is reset, run or finalized, and no exception
                // path can be reached.
                if (action != null)
                {
                    // A parent that runs its next action recursively reaches its own
                    // FinalizeActionOutputs only after the whole downstream chain returns. The
                    // child therefore finalizes the parent first, so the parent's Success and
                    // Error locals are already set when the child maps its variables.
                    if (action is INodeGraph node && node.Parent is IAction graphParent)
                    {
                        parentAction = graphParent;
                        FinalizeActionOutputs(parentAction);

                        // Stops the chain only if all three hold. Example: the parent has
                        // CancelOnError true and SuccessStatus false, so a notification with a
                        // 10000 timeout is shown and this child is neither reset nor run.
                        if (parentAction is ICancelOnErrorAction parentCancelOnError
                            && parentCancelOnError.CancelOnError
                            && parentCancelOnError.SuccessStatus == false)
                        {
                            userService.SetNotification(new Core.Notification()
                            {
                                Title = $"Action:{parentAction.Name} cancelled due to internal error",
                                Message = parentCancelOnError.ErrorMessage,
                                TypeOfNotification = Core.INotification.NotificationType.Error,
                                TimeOut = 10000
                            });
                            return;
                        }
                    }

                    // Resetting before the breakpoint and mapping keeps stale Success, Error or
                    // ResultFound values from an earlier run of the same action, such as a
                    // previous loop pass, out of this run.
                    ResetActionOutputs(action);

                    // Starting actions never pause here. Any other action pauses when it has its
                    // own pre breakpoint, when the last debugger result was STEP_IN or CONTINUE,
                    // or when it is a MethodAction run as a sub-action. The returned result then
                    // drives the later breakpoint checks.
                    if (action is not IStartingAction
                        && (action.PreActionBreakpoint
                            || BreakpointResult == Models.Actions.BreakpointResult.STEP_IN
                            || BreakpointResult == Models.Actions.BreakpointResult.CONTINUE
                            || action is MethodAction methodAction && methodAction.RunAsSubAction))
                    {
                        BreakpointResult =
                            await HitBreakPoint(action, Models.Actions.BreakpointPosition.Pre);
                    }

                    await LogDebug(action, ActionLogPoint.PreRun);
                    // CurrentAction is updated before the pre-run step, so code that reads it
                    // during setup sees this action.
                    CurrentAction = action;

                    // The pre-run step prepares type-specific state before incoming variables are
                    // mapped. Types not listed here have no pre-run step, and the five entity and
                    // lookup types share the PreRunAction overloads.
                    switch (action)
                    {
                        case SetVariableAction setVarAction:
                            await PreRunSetVariableAction(setVarAction);
                            break;
                        case GetEntityAction getEntityAction:
                            await PreRunAction(getEntityAction);
                            break;
                        case IfAction ifAction:
                            await PreRunIfAction(ifAction);
                            break;
                        case GetEntityListAction getEntityListAction:
                            await PreRunAction(getEntityListAction);
                            break;
                        case GetLookupAction getLookupAction:
                            await PreRunAction(getLookupAction);
                            break;
                        case UpdateEntityAction updateEntity:
                            await PreRunAction(updateEntity);
                            break;
                        case UpdateEntityListAction updateEntityList:
                            await PreRunAction(updateEntityList);
                            break;
                        case DeleteEntityListAction deleteEntityListAction:
                            await PreRunAction(deleteEntityListAction);
                            break;
                        case LoadFileAction LoadFileAction:
                            await PreRunLoadFileAction(LoadFileAction);
                            break;
                        case WebServiceAction webServiceAction:
                            await PreRunWebServiceAction(webServiceAction);
                            break;
                        case DataParserAction dataPArserAction:
                            await PreRunDataParserAction(dataPArserAction);
                            break;
                        case ConvertorAction convertorAction:
                            await PreRunConverterAction(convertorAction);
                            break;
                        case ExportAction exportAction:
                            await PreRunExportAction(exportAction);
                            break;
                        case MethodCallerAction methodCaller:
                            await PreRunMethodCaller(methodCaller);
                            break;
                        default:
                            break;
                    }
                    // Actions of these four types skip incoming-variable mapping. Contains
                    // compares exact runtime types, so a subclass of one of them is still mapped.
                    List<Type> excludeMappingTypes = new List<Type>()
                    {
                        typeof(CreateEntityAction),
                        typeof(InputAction),
                        typeof(CreateEntityFormAction),
                        typeof(UpdateEntityFormAction)
                    };

                    // Mapping is bracketed by two debug logs at the same log point, so the log
                    // records the action's state both before and after its variables are mapped.
                    if (!excludeMappingTypes.Contains(action.GetType()))
                    {
                        await LogDebug(action, ActionLogPoint.PreRun);
                        await MapIncomingVariables(action);
                        await LogDebug(action, ActionLogPoint.PreRun);
                    }

                    // Setup-dependent actions may pause after setup when their own flag is set or
                    // the debugger stepped in. Unlike the pre breakpoint, a CONTINUE result does
                    // not trigger this pause.
                    if (action is ISetupDepandantAction setupDependentAction)
                    {
                        if (setupDependentAction.PostSetupBreakpoint
                        || BreakpointResult == Models.Actions.BreakpointResult.STEP_IN)
                        {
                            BreakpointResult =
                                await HitBreakPoint(action, Models.Actions.BreakpointPosition.AfterSetup);
                        }
                    }

                    // Second dispatch, which runs the action. The first group has no run method
                    // here: after an optional post breakpoint, the chain moves on by running
                    // action.Action, and a null next action ends it at the top of the method.
                    // Every other type hands off to its own run method, and this method does not
                    // run their next action itself.
                    switch (action)
                    {
                        case IStartingAction:
                        case SetVariableAction:
                        case GetEntityAction:
                        case GetEntityListAction:
                        case GetLookupAction:
                        case ExportAction:
                        case LoadFileAction:
                        case ConvertorAction:
                        case WebServiceAction:
                        case DataParserAction:
                        case MethodCallerAction:
                            {
                                if ((action.PostActionBreakpoint
                                    || BreakpointResult == Models.Actions.BreakpointResult.STEP_IN))
                                {
                                    BreakpointResult =
                                        await HitBreakPoint(action, Models.Actions.BreakpointPosition.Post);
                                }

                                await RunAction(action.Action);
                                break;
                            }
                        case ToastAction toastAction:
                            {
                                await RunToastAction(toastAction);
                                break;
                            }
                        case NavigationAction navigationAction:
                            {
                                await RunNavigationAction(navigationAction);
                                break;
                            }
                        case DelayAction delayAction:
                            {
                                await RunDelayAction(delayAction);
                                break;
                            }
                        case ReloadAction reloadAction:
                            {
                                await RunReload(reloadAction);
                                break;
                            }
                        case CreateEntityAction createEntityAction:
                            {
                                await RunCreateEntityAction(createEntityAction);
                                break;
                            }
                        case CreateEntityFormAction createEntityFormAction:
                            {
                                await RunCreateEntityForm(createEntityFormAction);
                                break;
                            }
                        case UpdateEntityAction updateEntity:
                            {
                                await RunUpdateAction(updateEntity);
                                break;
                            }
                        case UpdateEntityListAction updateEntityList:
                            {
                                await RunUpdateListAction(updateEntityList);
                                break;
                            }
                        case UpdateEntityFormAction updateEntityForm:
                            {
                                await RunUpdateEntityFormAction(updateEntityForm);
                                break;
                            }
                        case DeleteEntityAction deleteEntityAction:
                            {
                                await RunDeleteEntityAction(deleteEntityAction);
                                break;
                            }
                        case DeleteEntityListAction deleteEntityListAction:
                            {
                                await RunDeleteEntityListAction(deleteEntityListAction);
                                break;
                            }
                        case WhileLoopAction whileAction:
                            {
                                await RunWhileAction(whileAction);
                                break;
                            }
                        case IfAction ifAction:
                            await RunIfAction(ifAction);
                            break;
                        case LoopAction loopAction:
                            await RunLoopAction(loopAction);
                            break;
                        case BreakLoop breakLoop:
                            {
                                // BreakLoop and ContinueLoop offer the same post breakpoint as the
                                // first group, then mark their LoopTarget.
                                if (breakLoop.PostActionBreakpoint
                                    || BreakpointResult == Models.Actions.BreakpointResult.STEP_IN)
                                {
                                    BreakpointResult =
                                        await HitBreakPoint(breakLoop, Models.Actions.BreakpointPosition.Post);
                                }
                                breakLoop.SetParentLoopToBreak(breakLoop.LoopTarget);
                                // Returning here skips FinalizeActionOutputs for this action and
                                // runs no following action.
                                return;
                            }
                        case ContinueLoop continueLoop:
                            {
                                if (continueLoop.PostActionBreakpoint
                                    || BreakpointResult == Models.Actions.BreakpointResult.STEP_IN)
                                {
                                    BreakpointResult =
                                        await HitBreakPoint(continueLoop, Models.Actions.BreakpointPosition.Post);
                                }

                                continueLoop.SetParentLoopToBreak(continueLoop.LoopTarget);
                                return;
                            }

                        case RefreshAction refreshAction:
                            await RunRefreshAction(refreshAction); break;
                        case InputAction inputAction:
                            await RunInputAction(inputAction); break;
                        case ConfirmAction confirmAction:
                            await RunConfirmAction(confirmAction); break;
                        case AlertAction alertAction:
                            await RunAlertAction(alertAction); break;
                        case DownloadAction downloadAction:
                            await RunDownloadAction(downloadAction); break;
                        case SendMailAction sendMailAction:
                            await RunSendMailAction(sendMailAction); break;
                        case LoadingAction loadingAction:
                            await RunLoadingAction(loadingAction); break;
                        case SaveFileAction saveFileAction:
                            await RunSaveFileAction(saveFileAction); break;
                        case ReturnAction returnAction:
                            await RunReturnAction(returnAction); break;
                        default:
                            break;
                    }

                    // Sets this action's status and count locals from its final state. For actions
                    // whose next action ran recursively, this happens only after that downstream
                    // chain has finished.
                    FinalizeActionOutputs(action);
                }
            }
            catch (OutgoingAuthorizationProblemException problem)
            {
                // On a successful resolution, the whole action is run again from the start: reset,
                // breakpoints, pre-run, mapping and run. TryResolveAuthorizationAsync records the
                // action on its first attempt, so a second authorization failure on the same
                // action falls through to the failure path instead of looping.
                if (await TryResolveAuthorizationAsync(action, problem))
                {
                    await RunAction(action);
                    return;
                }
                // Kept so that FinalizeCancellation reports this problem's message rather than the
                // generic cancellation text.
                AuthorizationProblem = problem;

                // The action is marked failed and finalized here, so its Success and Error locals
                // show the authorization failure.
                if (action != null)
                {
                    SetActionFailure(action, problem.Message);
                    FinalizeActionOutputs(action);
                }

                var logger = ServiceProvider.GetRequiredService<ILogger<ActionHandler>>();
                logger.LogWarning(
                    "Action {ActionName} requires authorization for profile {ProfileId} in solution {SolutionId}: {Category}",
                    action?.Name,
                    problem.ProfileId,
                    problem.SolutionId,
                    problem.Category);
                // Cancelling ends the rest of the run after the failure has been recorded and
                // logged.
                await CancelAsync();
            }
            catch (Exception e)
            {
                // Any other exception marks the action failed with the exception message. The user
                // sees a generic notification, and the details go only to the log.
                if (action != null)
                {
                    SetActionFailure(action, e.Message);
                    FinalizeActionOutputs(action);
                }

                userService.SetNotification(new Core.Notification()
                {
                    Title = "Action failed due to an internal error",
                    Message = "Check Console for more info",
                    TypeOfNotification = Core.INotification.NotificationType.Error
                });
                var logger = ServiceProvider.GetRequiredService<ILogger<ActionHandler>>();
                // The log message names both the failing action and the starting action of the
                // run.
                var startingAction = StartingAction as IAction;
                logger.LogError(e, $"Action failed: {action?.Name} in {startingAction.Name} - {e.Message} - {e.InnerException?.Message}");
                await CancelAsync();
            }
        }

        /// <summary>
        /// Returns true only when the problem was resolved and the caller should rerun the action.
        /// Because the || conditions short-circuit, the action is added to
        /// authorizationRetryAttempted only if it is non-null and the run was started by a
        /// UserAction or an interactive MethodAction. Once added, that attempt is used up even if a
        /// later step returns false.
        /// </summary>
        async Task<bool> TryResolveAuthorizationAsync(IAction? action, OutgoingAuthorizationProblemException problem)
        {
            if (action == null
                || !(StartingAction is UserAction
                    || StartingAction is MethodAction { IsUserInteractive: true })
                || !authorizationRetryAttempted.Add(action))
            {
                return false;
            }

            // A retry needs the problem to allow both signing in and retrying the operation, and
            // the action type must be safe to repeat.
            var canRetry = problem is { CanSignIn: true, CanRetryOperation: true }
                && IsAuthorizationRetrySafe(action, problem);
            var resolver = ServiceProvider.GetService<IActionAuthorizationResolver>();
            // With no resolver registered, the problem is neither reported nor resolved.
            if (resolver == null)
            {
                return false;
            }

            // When a retry is not allowed, the problem is only reported to the resolver and the
            // caller takes the failure path.
            if (!canRetry)
            {
                resolver.Report(problem);
                return false;
            }

            try
            {
                // Resolution is tied to this handler's cancellation token. A cancellation caused
                // by that token returns false, while any other OperationCanceledException
                // propagates to the caller.
                return await resolver.ResolveAsync(problem, CancellationTokenSource.Token);
            }
            catch (OperationCanceledException) when (CancellationTokenSource.IsCancellationRequested)
            {
                return false;
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the three read actions are retry-safe for any
        /// failure category, but a WebServiceAction is safe only for Unauthorized. Example: a
        /// GetLookupAction gives true for any category, a WebServiceAction with any category other
        /// than Unauthorized gives false, and an UpdateEntityAction always gives false.
        /// </summary>
        static bool IsAuthorizationRetrySafe(IAction action, OutgoingAuthorizationProblemException problem)
        {
            return action is GetEntityAction or GetEntityListAction or GetLookupAction
                || action is WebServiceAction
                && problem.Category == OutgoingAuthorizationFailure.Unauthorized;
        }

        /// <summary>
        /// Called with whichever task completed first. The action is marked failed only when the
        /// cancellation task won, using the stored authorization message if there is one.
        /// </summary>
        void FinalizeCancellation(IAction action, Task completed, Task cancellationTask)
        {
            if (completed == cancellationTask)
            {
                var error = AuthorizationProblem?.Message ?? "Action execution was cancelled.";
                SetActionFailure(action, error);
                FinalizeActionOutputs(action);
            }
        }

        /// <summary>
        /// Brings an action back to its pre-run output state and removes generated locals so that
        /// FinalizeActionOutputs can recreate them.
        /// </summary>
        static void ResetActionOutputs(IAction action)
        {
            if (action is IActionExecutionResult result)
            {
                result.SuccessStatus = true;
                result.ErrorMessage = null;
            }

            // This check comes after the generic reset, so an XSLT export starts with
            // SuccessStatus false even though it was just set to true. Its previous ExportResult
            // local is also dropped.
            if (action is ExportAction { IsXslt: true } xsltExport)
            {
                xsltExport.SuccessStatus = false;
                xsltExport.LocalVariables?.RemoveAll(variable => variable.LocalName == "ExportResult");
            }

            if (action is IActionResultFound foundActionResult)
            {
                foundActionResult.ResultFoundStatus = false;
            }

            // Names of locals declared with a CountSourceLocalName. These are removed together
            // with the four fixed status names, so no stale count survives into the run.
            var generatedCountNames = action.GetLocalVariables()
                .Where(variable => variable.CountSourceLocalName != null)
                .Select(variable => variable.LocalName)
                .ToHashSet();

            action.LocalVariables?.RemoveAll(variable =>
                variable.LocalName is "Success" or "Done" or "Error" or "ResultFound"
                || generatedCountNames.Contains(variable.LocalName)
            );
        }

        /// <summary>
        /// Applies to an action whatever it implements. Only the IActionExecutionResult and
        /// IActionResultFound parts are touched, and a null or whitespace error becomes a default
        /// message.
        /// </summary>
        void SetActionFailure(IAction action, string error)
        {
            if (action is IActionExecutionResult result)
            {
                result.SuccessStatus = false;
                result.ErrorMessage = string.IsNullOrWhiteSpace(error)
                    ? "Action execution failed."
                    : error;
            }

            if (action is IActionResultFound foundActionResult)
            {
                foundActionResult.ResultFoundStatus = false;
            }
        }

        void FinalizeActionOutputs(IAction action)
        {
            // Guarantees a list to add generated locals to, even when the action had none.
            action.LocalVariables ??= new();

            // Only status locals that the action declares in GetLocalVariables are written. An
            // existing entry with that LocalName is updated; otherwise a new one is created with
            // scope "Local".
            foreach (var metadata in action.GetLocalVariables().Where(variable =>
                variable.LocalName is "Success" or "Done" or "Error" or "ResultFound"))
            {
                var variable = action.LocalVariables.FirstOrDefault(item => item.LocalName == metadata.LocalName);

                if (variable == null)
                {
                    variable = new(action, metadata, "Local");
                    action.LocalVariables.Add(variable);
                }

                // Done mirrors SuccessStatus exactly like Success. An action without
                // IActionExecutionResult gets false for both and null for Error, and ResultFound
                // is false unless the action implements IActionResultFound.
                variable.Variable = metadata.LocalName switch
                {
                    "Success" => action is IActionExecutionResult success ? success.SuccessStatus : false,
                    "Done" => action is IActionExecutionResult done ? done.SuccessStatus : false,
                    "Error" => action is IActionExecutionResult result ? result.ErrorMessage : null,
                    "ResultFound" => action is IActionResultFound found && found.ResultFoundStatus,
                    _ => variable.Variable
                };
            }

            // Each declared count local takes the collection count of its source variable. The
            // search covers the action's own locals first, then incoming variables, then cascaded
            // ones, and matches either LocalName or Name, so the first match wins. Example: a
            // count local ItemsCount with source Items takes the count of the first variable named
            // Items found in that order.
            foreach (var metadata in action.GetLocalVariables().Where(variable => variable.CountSourceLocalName != null))
            {
                var sourceVariable = action.LocalVariables
                    .Concat(action.IncomingVariable ?? new())
                    .Concat(action.IncomingCascadedVariables ?? new())
                    .FirstOrDefault(variable => variable.LocalName == metadata.CountSourceLocalName
                                                || variable.Name == metadata.CountSourceLocalName);
                // Like the status locals, a missing count local is created rather than skipped, so
                // a reset action gets it back after each run.
                var variable = action.LocalVariables.FirstOrDefault(item => item.LocalName == metadata.LocalName);

                if (variable == null)
                {
                    variable = new(action, metadata, "Local");
                    action.LocalVariables.Add(variable);
                }

                variable.Variable = GetCollectionCount(sourceVariable?.Variable);
            }
        }
    }
}
