// Leftover of another version, kept out of the build: an older copy of RunLoopAction (src/Silver.UI piece).
namespace Silver.Services;

public partial class ActionHandler
{
    /// <summary>
    /// Runs a loop action over a business entity list: the local variable values for every entity
    /// are built first, then the sub block's actions run once per entity set; any error except an
    /// authorization problem is recorded on the loop action instead of being thrown.
    /// </summary>
    private async Task HandleLoopAction(LoopAction loopAction)
    {
        try
        {
            await LogDebug(loopAction, ActionLogPoint.PostAction);

            //get the business entity list        
            List<List<ActionVariable>> loopedLocalVariablesValues = new List<List<ActionVariable>>();
            var sbeList = (SilverBusinessEntityList)GetParameterValue(loopAction.ModelParameter, loopAction);

            //case of data being from stored procedure
            if (loopAction.ModelParameter.Result == null)
                    {
                // When the parameter has no Result, the whole list goes into the first local
                // variable and the sub block is not run.
                ActionVariable actionLocalVariable = new ActionVariable(loopAction, loopAction.GetLocalVariables()[0], "Local");
                actionLocalVariable.Variable = sbeList;
                loopAction.LocalVariables.Add(actionLocalVariable);

                if (loopAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.StepIn)
                {
                    await HitBreakPoint(loopAction, BreakpointPosition.End);
                }
            }
            else
            {
                foreach (var sbe in sbeList)
                {

                    List<ActionVariable> localVariableValues = new List<ActionVariable>();

                    foreach (var localVariable in loopAction.GetLocalVariables())
                    {
                        //preserve the local variables for displaying
                        ActionVariable actionLocalVariable = new ActionVariable(loopAction, localVariable, "Local");
                        // Only LocalItem changes from entity to entity; the other names take the
                        // loop action's own values, and unknown names stay null.
                        actionLocalVariable.Variable = localVariable.LocalName switch
                        {
                            "ActionName" => loopAction.Name,
                            "ActionDescription" => loopAction.Description,
                            "TargetName" => loopAction.TargetName,
                            "LocalItem" => sbe,
                            "Success" => loopAction.SuccessStatus,
                            "Error" => loopAction.ErrorMessage,
                            _ => null,
                        };
                        localVariableValues.Add(actionLocalVariable);

                        //update the loop action's local variables with the values
                        loopAction.LocalVariables.Add(actionLocalVariable);

                    }
                    loopedLocalVariablesValues.Add(localVariableValues);
                    if (loopAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.StepIn)
                    {
                        // Keeping the result means a step-in chosen at one entity's end breakpoint
                        // also stops at the next entity; all these stops come before any inner
                        // action runs.
                        BreakpointResult = await HitBreakPoint(loopAction, BreakpointPosition.End);
                    }
                }

                //run the sub block's actions for each set of loop variables
                foreach (var localVariable in loopedLocalVariablesValues)
                {
                    // Swapping in one entity's set lets the inner actions see that entity. For 3
                    // entities and 2 locals, 6 values were added while building, then each set of
                    // 2 replaces the list in turn.
                    loopAction.LocalVariables = localVariable;
                    foreach (var innerAction in loopAction.SubBlock.Actions)
                    {
                        await RunAction(innerAction);
                    }
                }
            }

        }
        catch (OutgoingAuthorizationProblemException ex)
        {
            // Rethrown so authorization problems reach the caller instead of being recorded as a
            // loop failure.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error ends the remaining entities and leaves the failure on the loop
            // action.
            SetActionFailure(loopAction, ex.Message);

        }
    }
}
