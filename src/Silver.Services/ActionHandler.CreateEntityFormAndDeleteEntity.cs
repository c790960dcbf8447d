/*
 * Runs two workflow steps: opening a form to create a business entity, and deleting an entity by
 * identifier. Both follow the same sequence. First a pre-action log and the work itself run inside
 * a try block that rethrows OutgoingAuthorizationProblemException and turns any other exception
 * into an action failure. Then the action's declared local variables are filled, an end breakpoint
 * may be hit, incoming variables are mapped, and the next action runs. The create step passes the
 * form to the OnSbeFormSubmit subscriber and waits on a TaskCompletionSource that the subscriber
 * completes; its outcome chooses Action or SecondAction.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net.Http.Headers;
using System.Text.Json;
using Jace;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.Addons;
using Silver.Security;

namespace Silver.Services;


public partial class ActionHandler
{
    /// <summary>
    /// Handles a create entity form action, which opens the form for a new entity.
    /// </summary>
    private async Task RunCreateEntityForm(CreateEntityFormAction createEntityFormAction)
    {
        // Declared outside the try block so the "LocalBusinessEntity" local variable can still be
        // filled after a failure; it stays null if an exception occurs before the form returns.
        IBusinessEntity localSbe = null;
        // Stays null on an exception or a cancelled form, which sends control to SecondAction at
        // the end.
        SilverActionResult result = null;
        try
        {
            await LogDebug(createEntityFormAction, ActionLogPoint.PreAction);

            //set the action's parameters
            MapUpdateParameters(createEntityFormAction.CreateParameters, createEntityFormAction);

            var controller = controllerService.GetController(createEntityFormAction.TargetName);
            var sbe = await controllerService.GetNewSbe(controller);


            //set the sbe properties
            SetSbeProperties(createEntityFormAction.CreateParameters, sbe.Data);
            var dialogParameters = new Dictionary<string, object>
            {
                { "SilverBusinessController", controller },
                { "SilverBusinessEntity", sbe },
                { "IEntityFormAction", createEntityFormAction }

            };

            //now open the form for the SBE
            var sbeFormRequest = new SilverActionRequest("CreateEntity", dialogParameters);
            // Nothing in this method completes this source; the await below resumes only when the
            // form handler sets a result, and a null result is read as a cancelled form.
            var sbeFormTcs = new TaskCompletionSource<SilverActionResult>();
            OnSbeFormSubmit?.Invoke(sbeFormRequest, sbeFormTcs, CancellationTokenSource);
            result = await sbeFormTcs.Task;
            await LogDebug(createEntityFormAction, ActionLogPoint.PostAction);
            // Defaults to the entity prepared before the form opened; it is replaced below if the
            // form returned an entity.
            localSbe = sbe.Data;
            if (result != null && result.Result == SilverActionResult.SilverActionsResults.Success)
            {
                // A SilverBusinessEntity is unwrapped to its Data; any other IBusinessEntity
                // result is used directly.
                if (result.ResultObject is SilverBusinessEntity submittedSbe)
                {
                    localSbe = submittedSbe.Data;

                }
                else
                {
                    if (result.ResultObject is IBusinessEntity sbeResult)
                    {
                        localSbe = sbeResult;

                    }

                }

                //set the is success property
                if (controllerService.Errors.Count > 0)
                {
                    // Errors collected by the controller service mark the action unsuccessful even
                    // though the form reported success; messages are joined with a bare comma.
                    createEntityFormAction.ErrorMessage =
                        string.Join(",",
                        controllerService.Errors.Select(x => x.Message)
                        );
                    createEntityFormAction.SuccessStatus = false;
                    
                }
                else
                {
                    createEntityFormAction.SuccessStatus = true;
                    
                }

            }
            else
            {
                // A null result gives a fixed cancel message; otherwise the result's error
                // messages are joined with ", ".
                SetActionFailure(createEntityFormAction,
                    result == null ? "The create form was cancelled."
                    : string.Join(", ",
                    result.Errors.Select(error => error
                    .Message))
                    );
                
            }

        }
        catch (OutgoingAuthorizationProblemException ex)
        {
            // Rethrowing skips the local variables, breakpoint and follow-on actions below.
            throw;
        }
        catch (Exception ex)
        {
            SetActionFailure(createEntityFormAction, ex.Message);

        }

        //handle the local variables
        foreach (var localVariable in createEntityFormAction.GetLocalVariables())
        {
            // Each declared local variable gets a value chosen by its LocalName; names not listed
            // here get null.
            ActionVariable actionVariable = new ActionVariable(createEntityFormAction, localVariable, "Local");

            actionVariable.Variable = localVariable.LocalName switch
            {
                "ActionName" => createEntityFormAction.Name,
                "ActionDescription" => createEntityFormAction.Description,
                "TargetName" => createEntityFormAction.TargetName,
                "LocalBusinessEntity" => localSbe,
                "Success" => createEntityFormAction.SuccessStatus,
                "Error" => createEntityFormAction.ErrorMessage,
                _ => null,
            };

            createEntityFormAction.LocalVariables.Add(actionVariable);
        }

        // Pauses at the end when the action asks for it or the debugger is stepping in, and keeps
        // the user's choice for later actions.
        if (createEntityFormAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.StepIn)
        {
            BreakpointResult = await HitBreakPoint(createEntityFormAction, BreakpointPosition.End);
        }

        await MapIncomingVariables(createEntityFormAction);
        // Branches on the form result, not on SuccessStatus, so a successful submit that still
        // produced controller errors continues with Action.
        if (result?.Result == SilverActionResult.SilverActionsResults.Success)
        {
            await RunAction(createEntityFormAction.Action);
        }
        else
        {
            await RunAction(createEntityFormAction.SecondAction);
        }
    }

    /// <summary>
    /// Deletes one entity of the target type, then always continues with Action whatever the
    /// outcome.
    /// </summary>
    private async Task RunDeleteEntityAction(DeleteEntityAction deleteEntityAction)
    {
        SilverActionResult result = null;
        try
        {
            await LogDebug(deleteEntityAction, ActionLogPoint.PreAction);

            //get the parameters
            deleteEntityAction.TargetIdentifier.Result = GetParameterValue(deleteEntityAction.TargetIdentifier, deleteEntityAction);

            //get the controller
            var controller = controllerService.GetController(deleteEntityAction.TargetName);

            // A null identifier result throws here, and the general catch records that exception
            // as the failure; the suppress flags are passed through unchanged.
            result = await controllerService.DeleteSbeAsync(deleteEntityAction.TargetName, deleteEntityAction.TargetIdentifier.Result.ToString(), deleteEntityAction.SuppressNotification, deleteEntityAction.SuppressError);
            // Only an explicit Failure result sets the failure state; other results leave
            // SuccessStatus unchanged here.
            if (result.Result == SilverActionResult.SilverActionsResults.Failure)
            {
                SetActionFailure(deleteEntityAction,
                                    string.Join(", ", result.Errors.Select(error => error.Message))
                    );
            }

        }
        catch (OutgoingAuthorizationProblemException ex)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetActionFailure(deleteEntityAction, ex.Message);
        }

        //handle the local variables
        foreach (var localVariable in deleteEntityAction.GetLocalVariables())
        {
            ActionVariable actionVariable = new ActionVariable(deleteEntityAction, localVariable, "Local");
            // "Errors" yields an empty list when no result was obtained, for example after an
            // exception.
            actionVariable.Variable = localVariable.LocalName switch
            {
                "ActionName" => deleteEntityAction.Name,
                "ActionDescription" => deleteEntityAction.Description,
                "TargetName" => deleteEntityAction.TargetName,
                "TargetIdentifier" => deleteEntityAction.TargetIdentifier.Result,
                "Errors" => result?.Errors?.Select(x => x.Message).ToList() ?? new List<string>(),
                "Success" => deleteEntityAction.SuccessStatus,
                "Error" => deleteEntityAction.ErrorMessage,
                _ => null,
            };
            deleteEntityAction.LocalVariables.Add(actionVariable);

        }

        if (deleteEntityAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.StepIn)
        {
            BreakpointResult = await HitBreakPoint(deleteEntityAction, BreakpointPosition.End);
        }

        await MapIncomingVariables(deleteEntityAction);
        await RunAction(deleteEntityAction.Action);
    }
}
