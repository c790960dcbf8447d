/*
 * Runs two kinds of workflow action on the shared ActionHandler. A loop action turns each item of
 * a resolved collection into a set of index variables and runs its inner action once per item.
 * Break and Continue flags on the loop, or on loops found through GetLoopsInChain, steer that
 * inner loop. An update-form action loads a business entity, applies parameter values to it, and
 * hands it to whatever handles OnSbeFormSubmit. It then awaits that handler's result, publishes
 * local variables, and runs the success action or the failure action.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Security;
using static Silver.Core.SilverActionResult;

namespace Silver.Services;

public partial class ActionHandler
{
      /// <summary>
      /// Only the runtime types matched below produce iterations; any other source value leaves
      /// collectionSources empty, so the method goes straight to the post-loop breakpoint and the
      /// follow-on Action.
      /// </summary>
      public async Task RunLoopAction(LoopAction loopAction)
      {
            await LogDebug(loopAction, ActionLogPoint.Queued);
            // Each entry holds the index variables for one item, built before any inner action
            // runs, so later changes to the source do not alter the iteration count.
            var collectionSources = new List<List<ActionVariable>>();
            var source            = GetAvailableSourceByID( loopAction, loopAction.LoopTarget );
            switch ( source.Variable )
            {
                  case SilverBusinessEntityList listResult:

                        foreach ( var item in listResult )
                        {
                              List<ActionVariable> variables = [];
                              foreach ( var output in loopAction.OutgoingIndexVariablesMeta )
                              {
                                    // Entity items are mapped through their Data rather than the
                                    // list element itself.
                                    var actionVariable = GetMappedVariable( loopAction, output, "Index", item.Data );
                                    variables.Add( actionVariable );
                              }

                              collectionSources.Add( variables );
                        }

                        break;
                  case Dictionary<string, byte[]> dicResult:
                        foreach ( var item in dicResult )
                        {
                              List<ActionVariable> variables = [];
                              foreach ( var variableMeta in loopAction.OutgoingIndexVariablesMeta )
                              {
                                    // Each item here is a key/value pair of the dictionary, passed
                                    // whole to the mapper.
                                    var actionVariable = GetMappedVariable( loopAction, variableMeta, "Index", item );
                                    variables.Add( actionVariable );
                              }

                              collectionSources.Add( variables );
                        }

                        break;
                  case List<string> stringListResult:
                        foreach ( var item in stringListResult )
                        {
                              List<ActionVariable> variables = [];
                              foreach ( var variableMeta in loopAction.OutgoingIndexVariablesMeta )
                              {
                                    // String and JSON items are stored as they are, so every index
                                    // variable of an iteration receives the same value.
                                    var actionVariable =
                                          new ActionVariable( loopAction, variableMeta, "Index" ) { Variable = item };
                                    variables.Add( actionVariable );
                              }

                              collectionSources.Add( variables );
                        }

                        break;
                  case string[] arrayResult:
                        foreach ( var item in arrayResult )
                        {
                              List<ActionVariable> variables = [];
                              foreach ( var variableMeta in loopAction.OutgoingIndexVariablesMeta )
                              {
                                    var actionVariable =
                                          new ActionVariable( loopAction, variableMeta, "Index" ) { Variable = item };
                                    variables.Add( actionVariable );
                              }

                              collectionSources.Add( variables );
                        }

                        break;
                  case JArray jArrayResult:
                        foreach ( var item in jArrayResult )
                        {
                              List<ActionVariable> variables = [];
                              foreach ( var variableMeta in loopAction.OutgoingIndexVariablesMeta )
                              {
                                    var actionVariable =
                                          new ActionVariable( loopAction, variableMeta, "Index" ) { Variable = item };
                                    variables.Add( actionVariable );
                              }

                              collectionSources.Add( variables );
                        }

                        break;
                  case DataTable dtResult:
                        foreach ( var item in dtResult.Rows )
                        {
                              var       row       = (DataRow) item;
                              List<ActionVariable> variables = [];
                              foreach ( var variableMeta in loopAction.OutgoingIndexVariablesMeta )
                              {
                                    // A variable whose meta type is not LiteralValue, or whose
                                    // named column is missing, is added with no value set. For
                                    // example, with meta "Name" and a table that has a Name
                                    // column, each row yields that row's Name cell.
                                    var actionVariable = new ActionVariable( loopAction, variableMeta, "Index" );
                                    if ( variableMeta.Type == ActionVariableTypes.LiteralValue )
                                    {
                                          if ( !string.IsNullOrEmpty( variableMeta.Variable ) &&
                                               dtResult.Columns.Contains( variableMeta.Variable ) )
                                          {
                                                actionVariable.Variable =
                                                      row[variableMeta.Variable];
                                          }
                                    }

                                    variables.Add( actionVariable );
                              }

                              collectionSources.Add( variables );
                        }

                        break;
            }

            foreach ( var currentVariables in collectionSources )
            {
                  // With no SecondAction the items are walked but nothing runs for them.
                  if ( loopAction.SecondAction != null )
                  {
                        // Locals from the previous iteration are cleared first, so values from one
                        // item do not carry into the next.
                        loopAction.SecondAction.CleanLocalVariables();
                        // Incoming index variables come first, then this item's, so enclosing
                        // loops' indexes reach the inner action alongside the current ones.
                        var localVariables = loopAction.IncomingIndexVariables.Concat( currentVariables ).ToList();
                        loopAction.SecondAction.PassOnIndexVariables( localVariables );
                        await LogDebug( loopAction, ActionLogPoint.ActionStart );
                        // Unlike the update-form path below, this two-argument mapping call is not
                        // awaited.
                        MapIncomingVariables( loopAction, loopAction.SecondAction );
                        await LogDebug( loopAction, ActionLogPoint.ActionEnd );
                        await RunAction( loopAction.SecondAction );
                        // Break is checked before Continue, and the flag is reset so the next run
                        // of this loop starts clear. Leaving the loop still reaches the post-loop
                        // breakpoint and Action.
                        if ( loopAction.Break )
                        {
                              loopAction.Break = false;
                              break;
                        }
                        
                        if ( loopAction.Continue )
                        {
                              loopAction.Continue = false;
                              // This skips the chain check below for this iteration.
                              continue;
                        }
                        var loops = new List<LoopAction>();
                        loopAction.GetLoopsInChain( ref loops );
                        // A Break or Continue still set on a loop in the chain ends this loop at
                        // once, without running Action. The flag is left for its owner to consume.
                        if ( loops.Any( x => x.Break || x.Continue ) )
                        {
                              loopAction.IndexVariables = [];
                              return;
                        }
                  }
            }

            // PauseLooping from an earlier breakpoint forces a stop here even when no post-action
            // breakpoint is configured; the new result replaces it.
            if ( loopAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.PauseLooping )
            {
                  BreakpointResult = await HitBreakPoint( loopAction, BreakpointPosition.AfterAction );
            }

            // Index variables are cleared before Action runs, so the follow-on action does not see
            // per-item values.
            loopAction.IndexVariables = [];
            await RunAction( loopAction.Action );
      }
      /// <summary>
      /// Success is decided only by a Succeeded result from the form handler. Any other outcome,
      /// including a caught exception, records a failure and runs SecondAction instead of Action.
      /// </summary>
      public async Task RunUpdateEntityFormAction(UpdateEntityFormAction updateEntityForm)
      {
            IBusinessEntity?   submittedData    = null;
            SilverActionResult? updateFormResult = null;
            try
            {
                  // The identifier is resolved before anything else because the entity lookup
                  // below needs it. A null result makes ToString throw, and the general catch
                  // records that as a failure.
                  updateEntityForm.TargetIdentifier.Result =
                        GetParameterValue( updateEntityForm.TargetIdentifier, updateEntityForm );
                  await LogDebug( updateEntityForm, ActionLogPoint.Start );
                  MapUpdateParameters( updateEntityForm.UpdateParameters, updateEntityForm );

                  var silverBusinessController =
                        controllerService.GetController( updateEntityForm.TargetName );
                  var silverBusinessEntity = await controllerService.GetSbeAsync(silverBusinessController
                        , updateEntityForm.TargetIdentifier.Result.ToString());
                  // Update parameters are written into the loaded entity's data before the form
                  // sees it, so the handler receives the pre-filled values.
                  SetSbeProperties( updateEntityForm.UpdateParameters, silverBusinessEntity.Data );
                  var args = new Dictionary<string, object>();
                  args.Add( "SilverBusinessController", silverBusinessController );
                  args.Add( "SilverBusinessEntity", silverBusinessEntity );
                  args.Add( "IEntityFormAction", updateEntityForm );
                  var actionRequest = new SilverActionRequest( "UpdateEntity", args );
                  // The handler completes this source to report its outcome. Completing it with
                  // null is treated as a cancelled form.
                  var taskCompletionSource = new TaskCompletionSource<SilverActionResult>();
                  OnSbeFormSubmit?.Invoke( actionRequest, taskCompletionSource, CancellationTokenSource );
                  updateFormResult = await taskCompletionSource.Task;
                  await LogDebug( updateEntityForm, ActionLogPoint.End );
                  // The loaded entity data is the default value; it is replaced below only when a
                  // successful result carries an entity.
                  submittedData = silverBusinessEntity.Data;
                  if ( updateFormResult is { Result: SilverActionsResults.Succeeded } )
                  {
                        switch ( updateFormResult.ResultObject )
                        {
                              // The first matching case wins, so a SilverBusinessEntity result
                              // contributes its Data, not itself.
                              case SilverBusinessEntity sbe:
                                    submittedData = sbe.Data;
                                    break;
                              case IBusinessEntity be:
                                    submittedData = be;
                                    break;
                        }
                  }
                  else
                  {
                        // Errors are joined in order; errors "Missing name" and "Bad date" give
                        // "Missing name, Bad date".
                        var failureMessage = updateFormResult is null
                              ? "The update form was cancelled."
                              : string.Join(", ", updateFormResult.Errors.Select( error => error.Message ))
                              ;
                        SetActionFailure( updateEntityForm, failureMessage );
                  }
            }
            catch ( OutgoingAuthorizationProblemException )
            {
                  // Authorization problems propagate to the caller, skipping the local variables
                  // and both follow-on actions.
                  throw;

            }
            catch ( Exception e )
            {
                  // Any other exception only marks the action failed, so execution continues to
                  // publish locals and run SecondAction.
                  SetActionFailure( updateEntityForm, e.Message );
            }

            foreach ( var localVariable in updateEntityForm.GetLocalVariables() )
            {
                  var actionVariable =  new ActionVariable( updateEntityForm, localVariable, "Local" );
                  // Names not listed here get a null value rather than an error.
                  actionVariable.Variable = localVariable.LocalName switch
                  {
                        "ActionName"           => updateEntityForm.Name,
                        "ActionDescription"    => updateEntityForm.Description,
                        "TargetName"           => updateEntityForm.TargetName,
                        "TargetIdentifier"     => updateEntityForm.TargetIdentifier.Result,
                        "LocalBusinessEntity"  => submittedData,
                        "Success"              => updateEntityForm.SuccessStatus,
                        "Error"                => updateEntityForm.ErrorMessage,
                        _                      => null
                  };

                  updateEntityForm.LocalVariables.Add( actionVariable );
            }

            // Locals must be added before this mapping so that the mapped values can include them.
            await MapIncomingVariables( updateEntityForm );
            // The same result test as above decides the branch; a cancelled form or a caught
            // exception leaves it unmet.
            if ( updateFormResult is { Result: SilverActionsResults.Succeeded } )
            {
                  await RunAction( updateEntityForm.Action );
            }
            else
            {
                  await RunAction( updateEntityForm.SecondAction );
            }
      }
}
