/*
 * Extends ActionHandler with variable lookup and create-entity execution. The lookup methods
 * search an action's local, incoming, cascaded and index variable lists in that order, and the
 * first match wins. ApplyDynamicInputSettings works out min and max bounds on input settings from
 * parameter expressions. RunCreateEntityAction maps parameters, builds and inserts a new business
 * entity, records any failure, publishes its output variables, may pause at a breakpoint, then
 * hands its variables to the next action and runs it. The handler can also register itself in a
 * registry keyed by circuit id, and CancelAsync signals its shared cancellation source.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Security;

namespace Silver.Services
{
    /// <summary>
    /// ActionHandler
    ///  execute all action blocks
    /// </summary>
    public partial class ActionHandler
    {
        /// <summary>
        /// Finds a variable by name, where the stored name may be plain or carry a "Local:",
        /// "Parameter:", "Cascaded:" or "Index:" prefix. For example, "Count" matches a variable
        /// named "Index:Count". Because local variables are added first, a local with a matching
        /// name hides an incoming one with the same name.
        /// </summary>
        private ActionVariable GetAvailableSourceByName<T>(IAction action, string variableName)
        {
            var candidates = new List<ActionVariable>();
            candidates.AddRange(action.LocalVariables);
            candidates.AddRange(action.IncomingVariable);
            candidates.AddRange(action.IncomingCascadedVariables);
            candidates.AddRange(action.IncomingIndexVariables);

            var targetVariable = candidates.FirstOrDefault(x =>
                (              x.Name == variableName                  // plain name
                    || x.Name == "Local:"     + variableName           // explicit prefix
                    || x.Name == "Parameter:" + variableName           // explicit prefix
                    || x.Name == "Cascaded:"  + variableName           // cascaded
                )
                ||  x.Name == "Index:" + variableName);                    // index var


            // Only the first match is type-checked, so if it does not hold a T the result is null
            // even when a later candidate would qualify. A null Variable also fails the is-check.
            return (targetVariable != null && targetVariable.Variable is T)
                ? targetVariable
                : null;
        }


        /// <summary>
        /// An id matches either a variable's ID or its token form. For example, a variable named
        /// "Total" is found by "$$Total$$". Search order and first-match-wins are the same as the
        /// name lookup.
        /// </summary>
        public ActionVariable GetAvailableSourceByID(IAction action, string id)
        {
            var availableSources = new List<ActionVariable>();

            // Add local variables from the action
            availableSources.AddRange(action.LocalVariables);

            // Add variables from incoming actions
            availableSources.AddRange(action.IncomingVariable);
            availableSources.AddRange(action.IncomingCascadedVariables);
            availableSources.AddRange(action.IncomingIndexVariables);

            // Find the first variable that matches the ID
            return availableSources.FirstOrDefault(x => x.ID == id || "$$" + x.Name + "$$" == id);
        }

        /// <summary>
        /// A variable must match both the producing action's ID and the requested type. The first
        /// such variable in local, incoming, cascaded, index order is returned.
        /// </summary>
        public ActionVariable GetAvailableSourceBySourceActionID(IAction action, string sourceActionID, ActionVariableTypes type)
        {
            var availableSources = new List<ActionVariable>();

            // Add local variables from the action
            availableSources.AddRange(action.LocalVariables);

            // Add variables from incoming actions
            availableSources.AddRange(action.IncomingVariable);
            availableSources.AddRange(action.IncomingCascadedVariables);
            availableSources.AddRange(action.IncomingIndexVariables);

            // Find the first variable that matches the source action ID and type
            return availableSources.FirstOrDefault(x => x.SourceActionID == sourceActionID && x.Type == type);
        }


        /// <summary>
        /// Accepts a byte array stored directly or as the value of a string-keyed pair. No match,
        /// or any other stored type, gives null.
        /// </summary>
        public byte[] GetAvailableSourceBytesById(IAction action, string id)
        {
            var variable = GetAvailableSourceByID(action, id);
            byte[] bytes = null;
            if (variable != null)
            {
                switch (variable.Variable)
                {
                    case byte[] b:
                        bytes = b;
                        break;
                    case KeyValuePair<string, byte[]> kvp:
                        bytes = kvp.Value;
                        break;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Cancels the handler's shared CancellationTokenSource, so work that watches its token can
        /// stop.
        /// </summary>
        public async Task CancelAsync()
        {
            await CancellationTokenSource.CancelAsync();
        }

        /// <summary>
        /// Lets the registry find this handler by the current circuit id. When there is no circuit
        /// id, nothing is registered.
        /// </summary>
        private void SubToCircuitHandler()
        {
            if (_circuitContext.CircuitId != null)
            {
                _registry.Register(_circuitContext.CircuitId, this);
            }
        }

        /// <summary>
        /// Undoes SubToCircuitHandler under the same circuit id, with the same null guard.
        /// </summary>
        private void UnSubFromCircuitHandler()
        {
            if (_circuitContext.CircuitId != null)
            {
                _registry.Unregister(_circuitContext.CircuitId, this);
            }
        }

        /// <summary>
        /// Changes the settings object in place. Only numeric and date settings with their dynamic
        /// flags set are touched. Text, source and file-upload settings pass through unchanged.
        /// </summary>
        private void ApplyDynamicInputSettings(InputActionParameter inputActionParam, InputAction inputAction)
        {
            // deal with dynamic input settings
                IInputSettings inputSetting = inputActionParam.InputSettings;
                switch (inputSetting)
                {
                    case InputTextSettings inputTextSettings:
                        break;
                    case InputNumericSettings inputNumericSettings:

                        if (inputNumericSettings.UseDynamicMin)
                        {
                            // The bound's parameter is resolved to an expression string and
                            // evaluated. If the result is not Success, the existing static Min is
                            // kept.
                            var expr = GetParameterValue(inputNumericSettings.Min, inputAction);
                            var silverResult = mathService.CalculateExpression(expr);
                            if (silverResult.Result == SilverActionResult.SilverActionsResults.Success)
                            {
                                if (inputActionParam.InputType == InputActionTypes.Integer)
                                {
                                    // Convert.ToInt32 rounds a fractional result to the nearest
                                    // even integer, so 2.5 becomes 2 and 3.5 becomes 4.
                                    inputNumericSettings.Min.IntValue = Convert.ToInt32(silverResult.ResultObject);
                                }

                                // Integer and decimal inputs are checked separately, so any other
                                // input type leaves the value untouched even after a successful
                                // evaluation.
                                if (inputActionParam.InputType == InputActionTypes.Decimal)
                                {
                                    inputNumericSettings.Min.DoubleValue = Convert.ToDouble(silverResult.ResultObject);
                                }
                            }
                        }

                        if (inputNumericSettings.UseDynamicMax)
                        {
                            var expr = GetParameterValue(inputNumericSettings.Max, inputAction);
                            var silverResult = mathService.CalculateExpression(expr);
                            if (silverResult.Result == SilverActionResult.SilverActionsResults.Success)
                            {
                                if (inputActionParam.InputType == InputActionTypes.Integer)
                                {
                                    inputNumericSettings.Max.IntValue = Convert.ToInt32(silverResult.ResultObject);
                                }

                                if (inputActionParam.InputType == InputActionTypes.Decimal)
                                {
                                    inputNumericSettings.Max.DoubleValue = Convert.ToDouble(silverResult.ResultObject);
                                }
                            }
                        }

                        break;
                    case DateInputSettings dateInputSettings:

                        if (dateInputSettings.UseDynamicMinimumDate == true)
                        {
                            // Date bounds are not evaluated as math. The resolved text is parsed
                            // with the current culture, and text that cannot be parsed leaves the
                            // existing date.
                            var expr = GetParameterValue(dateInputSettings.Min, inputAction);
                            if (DateTime.TryParse(expr, out var dt)) dateInputSettings.Min.DateTimeValue = dt;
                        }

                        if (dateInputSettings.UseDynamicMaximumDate == true)
                        {
                            var expr = GetParameterValue(dateInputSettings.Max, inputAction);
                            if (DateTime.TryParse(expr, out var dt)) dateInputSettings.Max.DateTimeValue = dt;
                        }


                        break;
                    case SourceBaseSettings sourceBaseSettings:
                        break;
                    case FileUploadInputSettings fileUploadInputSettings:
                        break;
                }
        }

        /// <summary>
        /// Runs one create-entity step. A failure inside the try block is recorded on the action
        /// rather than stopping it, so output variables are still published and the next action
        /// still runs. Only an authorization problem escapes.
        /// </summary>
        public async Task RunCreateEntityAction(CreateEntityAction createEntityAction)
        {
            await LogDebug(createEntityAction, ActionLogPoint.BeforeEvaluateVariables);
            SilverBusinessEntity sbe = null;

            try
            {
                // Parameters must be resolved before SetSbeProperties copies them onto the new
                // entity's data.
                MapUpdateParameters(createEntityAction.CreateParameters, createEntityAction);

                // A blank entity is obtained for the target name. If this throws, sbe stays null.
                var newSbe = await controllerService.GetNewSbe(createEntityAction.TargetName);
                sbe = newSbe;

                SetSbeProperties(createEntityAction.CreateParameters, sbe.Data);

                await controllerService.InsertSbeAsync(sbe.Data, createEntityAction.SuppressNotification, createEntityAction.SuppressError);
                // Errors are read from the shared controllerService after the insert, and their
                // messages are joined into one failure text. Two errors "A" and "B" become "A, B".
                if (controllerService.Errors.Count > 0)
                {
                    SetActionFailure(createEntityAction, string.Join(", ", controllerService.Errors.Select(error => error.Message)));
                }
                await LogDebug(createEntityAction, ActionLogPoint.AfterInsertingIntoDatabase);
            }
            catch (OutgoingAuthorizationProblemException)
            {
                // This exception leaves the method before any output variables are built or the
                // next action runs.
                throw; // rethrow without changing stack
            }
            catch (Exception e)
            {
                // Any other exception becomes the action's error message, and execution continues.
                SetActionFailure(createEntityAction, e.Message);
            }

            // Builds one output variable for each declared local, filled according to its local
            // name. An unrecognised name yields a variable holding null.
            foreach (var localVariable in createEntityAction.GetLocalVariables())
            {
                var outputVariable = new ActionVariable(createEntityAction, localVariable, "Local");
                switch (localVariable.LocalName)
                {
                    case nameof(ActionAccessAssistance.ActionName):
                        outputVariable.Variable = createEntityAction.Name;
                        break;
                    case nameof(ActionAccessAssistance.ActionDescription):
                        outputVariable.Variable = createEntityAction.Description;
                        break;
                    case nameof(CreateEntityAction.TargetName):
                        outputVariable.Variable = createEntityAction.TargetName;
                        break;
                    case "LocalBusinessEntity":
                        // This is null when entity creation failed before sbe was assigned.
                        outputVariable.Variable = sbe?.Data;
                        break;
                    case "Success":
                        // These reflect the success status and error message as they stand after
                        // the try block, including any failure recorded by SetActionFailure.
                        outputVariable.Variable = createEntityAction.SuccessStatus;
                        break;
                    case "Error":
                        outputVariable.Variable = createEntityAction.ErrorMessage;
                        break;
                    default:
                        outputVariable.Variable = null;
                        break;
                }

                createEntityAction.LocalVariables.Add(outputVariable);
            }

            // The new locals are mapped only after all of them have been added.
            await MapLocalVariables(createEntityAction);
            await LogDebug(createEntityAction, ActionLogPoint.AfterSettingVariables);
            // A breakpoint is hit after this step when the action asks for one, or when the
            // previous breakpoint result was Exception.
            if (createEntityAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.Exception)
            {
                BreakpointResult = await HitBreakPoint(createEntityAction, BreakpointPosition.After);
            }

            // If a next action exists, this action's variables are mapped onto it before it runs,
            // which continues the chain.
            if (createEntityAction.Action != null)
            {
                await LogDebug(createEntityAction, ActionLogPoint.BeforeRunNextAction);
                MapIncomingVariables(createEntityAction, createEntityAction.Action);
                await LogDebug(createEntityAction, ActionLogPoint.AfterRunNextAction);
                await RunAction(createEntityAction.Action);
            }

        }

    }
}
