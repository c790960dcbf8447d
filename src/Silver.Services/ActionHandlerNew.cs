/*
 * Runs a user-configured chain of actions against business entities. RunUserAction stores the
 * entity under a "Name:Configuration" key and calls RunAction, which walks the chain recursively.
 * For each get or update action, RunAction first loads data through controllerService and stores
 * it as a local variable. It then maps local variables and hands each child its incoming
 * variables, and finally dispatches on the action type. Variables are found by their SourceAction
 * key, built as "ActionName:TargetName". Confirm and alert actions pause the chain until the
 * OnConfirmRequest subscriber completes the TaskCompletionSource it receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services
{
    /// <summary>
    /// The action tree is mutated as it runs: LocalVariables, IncomingVariable and
    /// IncomingCascadedVariables lists and parameter Value/Result fields are all written during
    /// execution.
    /// </summary>
    public class ActionHandlerNew : IActionHandlerNew
    {
        private readonly IUserService userService;
        private readonly IControllerService controllerService;
        private readonly IValueEvaluatorService valueEvaluatorService;
        private readonly INavigationService navigationService;
        /// <summary>
        /// Used both for forced full reloads and for ordinary in-app navigation.
        /// </summary>
        private readonly NavigationManager navManager;
        private readonly IActionService actionService;

        public ActionHandlerNew(IUserService userService, IControllerService controllerService, IValueEvaluatorService valueEvaluatorService, INavigationService navigationService, NavigationManager navManager, IActionService actionService)
        {
            this.userService = userService;
            this.controllerService = controllerService;
            this.valueEvaluatorService = valueEvaluatorService;
            this.navigationService = navigationService;
            this.navManager = navManager;
            this.actionService = actionService;
        }

        public Action OnRefreshRequest { get; set; }
        /// <summary>
        /// Must be assigned before any ConfirmAction or AlertAction runs, since it is invoked
        /// without a null check. The subscriber has to complete the passed TaskCompletionSource;
        /// until it does, the rest of the chain stays suspended.
        /// </summary>
        public Action<AlertAction, TaskCompletionSource<bool>> OnConfirmRequest { get; set; }

        private SilverSolution solution;
        private ReturnAction returnAction;
        /// <summary>
        /// Passed as both notification-related arguments of every insert and update call in this
        /// class; nothing shown here sets it to anything other than false.
        /// </summary>
        private bool suppressNotificaton = false;

        /// <summary>
        /// Seeds the entry action with the triggering entity. For an action named "Save" and an
        /// entity configured as "Order", the key is "Save:Order", used as both Name and
        /// SourceAction so GetAvailableSource can later find it by that key.
        /// </summary>
        public async Task RunUserAction(SilverSolution solution, UserAction userAction, IBusinessEntity businessEntity)
        {
            var sourceName = userAction.Name + ":" + businessEntity.Configuration.Name;
            this.solution = solution;
            userAction.LocalVariables.Add(new ActionVariable() { Name = sourceName, Variable = businessEntity, SourceAction = sourceName });

            await RunAction(userAction);
        }

        /// <summary>
        /// A null action is the normal end of a branch, so every child call can pass Action or
        /// SecondAction without checking.
        /// </summary>
        private async Task RunAction(IAction action)
        {
            if (action == null) return;

            // The dynamic cast picks the matching PreRunAction overload at runtime. This loading
            // has to happen before variable mapping so that the mapped variables can refer to the
            // fetched data.
            switch (action)
            {
                case GetEntityAction:
                case GetEntityListAction:
                case UpdateEntityAction:
                case UpdateEntityListAction:
                    await PreRunAction((dynamic)action);
                    break;
                default:
                    break;
            }

            // Create actions map their locals and their child's incoming variables inside
            // RunCreateEntityAction, after the insert, so they are skipped here.
            if (action is not CreateEntityAction)
            {
                MapLocalVariables(action);

                if (action.Action != null)
                {
                    MapIncommingVariables(action, action.Action);
                }

                // Double-exit actions also prepare their second branch, so either outcome starts
                // with its variables already mapped.
                if (action is IDoubleExitAction deA && deA.SecondAction != null)
                {
                    MapIncommingVariables(action, deA.SecondAction);
                }
            }


            // ConfirmAction is handled through AlertAction elsewhere, so its case must stay above
            // the AlertAction case; the compiler rejects a case already covered by an earlier one.
            // Get actions only continue here because their data was loaded in the first switch.
            switch (action)
            {
                case IStartingAction:
                    await RunAction(action.Action);
                    break;
                case ToastAction toastAction:
                    await RunToastAction(toastAction);
                    break;
                case NavigationAction navigationAction:
                    await RunNavigationAction(navigationAction);
                    break;
                case DelayAction delayAction:
                    await RunDelayAction(delayAction);
                    break;
                case ReloadAction:
                    RunReload();
                    break;
                case GetEntityAction getEntityAction:
                    await RunAction(getEntityAction.Action);
                    break;
                case CreateEntityAction createEntityAction:
                    await RunCreateEntityAction(createEntityAction);
                    break;
                case GetEntityListAction getEntityListAction:
                    await RunAction(getEntityListAction.Action);
                    break;
                case UpdateEntityAction updateEntityAction:
                    await RunUpdateAction(updateEntityAction);
                    break;
                case UpdateEntityListAction updateEntityListAction:
                    await RunUpdateListAction(updateEntityListAction);
                    break;
                case ConfirmAction confirmAction:
                    await RunConfirmAction(confirmAction);
                    break;
                case AlertAction alertAction:
                    await RunAlertAction(alertAction);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Seconds is converted to milliseconds, so 3 waits 3000 ms before continuing. A negative
        /// value other than -1 makes Task.Delay throw.
        /// </summary>
        private async Task RunDelayAction(DelayAction delayAction)
        {
            await Task.Delay(delayAction.Seconds*1000);
            await RunAction(delayAction.Action);
        }
        /// <summary>
        /// Title and message are evaluated against this action's variables. The chain continues
        /// right away, without waiting for the notification to be seen.
        /// </summary>
        private async Task RunToastAction(ToastAction toastAction)
        {
            var messageText = GetParameterValue(toastAction.Message, toastAction);
            var title = GetParameterValue(toastAction.Title, toastAction);

            userService.SetNotification(new Notification() { Title = title, Message = messageText, TypeOfNotification = toastAction.ToastType });
            await RunAction(toastAction.Action);
        }
        /// <summary>
        /// forceLoad true reloads the current URI from the server; no child action is run after a
        /// reload.
        /// </summary>
        private void RunReload()
        {
            navManager.NavigateTo(navManager.Uri, true);
        }
        /// <summary>
        /// The evaluated texts are written into each parameter's Result so the dialog subscriber
        /// can read them from the action. A true answer continues with Action and false with
        /// SecondAction.
        /// </summary>
        private async Task RunConfirmAction(ConfirmAction confirmAction)
        {
            await Task.Delay(100);
            confirmAction.Message.Result = GetParameterValue(confirmAction.Message, confirmAction);
            confirmAction.Title.Result = GetParameterValue(confirmAction.Title, confirmAction);
            var taskCompilationResult = new TaskCompletionSource<bool>();
            OnConfirmRequest((AlertAction)confirmAction, taskCompilationResult);
            bool result = await taskCompilationResult.Task;

            if (result)
            {
                await RunAction(confirmAction.Action);
            }
            else
            {
                await RunAction(confirmAction.SecondAction);
            }
        }
        /// <summary>
        /// The subscriber's answer is awaited only to pause the chain; whatever it returns,
        /// execution continues with Action.
        /// </summary>
        private async Task RunAlertAction(AlertAction confirmAction)
        {
            await Task.Delay(100);
            confirmAction.Message.Result = GetParameterValue(confirmAction.Message, confirmAction);
            confirmAction.Title.Result = GetParameterValue(confirmAction.Title, confirmAction);
            var taskCompilationResult = new TaskCompletionSource<bool>();
            OnConfirmRequest(confirmAction, taskCompilationResult);
            bool result = await taskCompilationResult.Task;

            await RunAction(confirmAction.Action);
        }

        /// <summary>
        /// Relies on PreRunAction having stored the target under "Name:TargetName". The parameter
        /// values are evaluated first, then written to the entity and saved.
        /// </summary>
        private async Task RunUpdateAction(UpdateEntityAction updateEntityAction)
        {
            MapUpdateParameters(updateEntityAction.UpdateParameters, updateEntityAction);
            var sbeSourceName = updateEntityAction.Name + ":" + updateEntityAction.TargetName;
            var sbeAv = GetAvailableSource(updateEntityAction, sbeSourceName);
            var be = sbeAv.Variable as IBusinessEntity;


            await UpdateSbe(be, updateEntityAction.UpdateParameters);

            if (updateEntityAction.Action != null)
            {
                // The child's incoming lists are rebuilt again here, after the save, so any
                // variable parsed from the entity is read from it as it now stands.
                MapIncommingVariables(updateEntityAction, updateEntityAction.Action);
                await RunAction(updateEntityAction.Action);
            }
        }

        /// <summary>
        /// The entity is inserted before locals are mapped. The action must then hold a local
        /// variable whose SourceAction equals "Name:TargetName"; its Variable is replaced with the
        /// inserted data so children see the new entity. If no such local exists, FirstOrDefault
        /// yields null and the assignment throws.
        /// </summary>
        private async Task RunCreateEntityAction(CreateEntityAction createEntityAction)
        {
            MapUpdateParameters(createEntityAction.CreateParameters, createEntityAction);

            var newSbe = controllerService.GetNewSbe(createEntityAction.TargetName);

            SetSbeProperties(createEntityAction.CreateParameters, newSbe.Data);

            await controllerService.InsertSbeAsync(newSbe.Data, suppressNotificaton, suppressNotificaton);


            var sbeSourceName = createEntityAction.Name + ":" + createEntityAction.TargetName;
            MapLocalVariables(createEntityAction);
            var sbeAv = createEntityAction.LocalVariables.FirstOrDefault(x => x.SourceAction == sbeSourceName);
            sbeAv.Variable = newSbe.Data;
            if (createEntityAction.Action != null)
            {
                MapIncommingVariables(createEntityAction, createEntityAction.Action);
                await RunAction(createEntityAction.Action);
            }
        }

        /// <summary>
        /// Each entity in the list loaded by PreRunAction gets the same evaluated parameter values
        /// and is saved one at a time, in list order. An empty list saves nothing but still runs
        /// the child.
        /// </summary>
        private async Task RunUpdateListAction(UpdateEntityListAction updateEntityListAction)
        {
            MapUpdateParameters(updateEntityListAction.UpdateParameters, updateEntityListAction);
            var sourceName = updateEntityListAction.Name + ":" + updateEntityListAction.TargetName;
            var sbelAv = GetAvailableSource(updateEntityListAction, sourceName);
            var sbel = sbelAv.Variable as SilverBusinessEntityList;

            foreach (var sbe in sbel)
            {
                await UpdateSbe(sbe.Data, updateEntityListAction.UpdateParameters);
            }

            if (updateEntityListAction.Action != null)
            {
                await RunAction(updateEntityListAction.Action);
            }
        }

        /// <summary>
        /// Builds the URL from the action and navigates client-side without replacing the history
        /// entry. No child action follows a navigation.
        /// </summary>
        private async Task RunNavigationAction(NavigationAction navigationAction)
        {
            await Task.Run(() =>
            {

                var url = navigationService.CunstructNavigationUrl(navigationAction);
                navManager.NavigateTo(url, false, false);
            });
        }
        /// <summary>
        /// Replaces, rather than extends, the child's incoming lists. Each outgoing meta becomes a
        /// variable prefixed "Parameter:" or "Cascaded:"; for example, meta "Id" yields
        /// "Parameter:Id".
        /// </summary>
        private void MapIncommingVariables(IAction parentAction, IAction childActon)
        {
            childActon.IncomingVariable = new List<ActionVariable>();
            childActon.IncomingCascadedVariables = new List<ActionVariable>();
            foreach (var outgoingActionVarinble in parentAction.OutgoingVariablesMeta)
            {
                var mappedVariable = GetMappedVariable(parentAction, outgoingActionVarinble, "Parameter");
                childActon.IncomingVariable.Add(mappedVariable);
            }

            foreach (var outgoingActionVarinble in parentAction.OutgoingCascadedVariablesMeta)
            {
                var mappedVariable = GetMappedVariable(parentAction, outgoingActionVarinble, "Cascaded");
                childActon.IncomingCascadedVariables.Add(mappedVariable);
            }

            // The parent's own cascaded variables are appended after its new ones, so cascaded
            // values pass down through every later action in the chain.
            childActon.IncomingCascadedVariables.AddRange(parentAction.IncomingCascadedVariables);
        }

        /// <summary>
        /// Each where-constraint value is evaluated against the action's variables before
        /// searching. The resulting list is stored under "Name:TargetName" for children and
        /// GetAvailableSource to find.
        /// </summary>
        private async Task PreRunAction(GetEntityListAction getEntityListAction)
        {
            List<SearchFieldModel> searchFieldModels = new List<SearchFieldModel>();
            foreach (ConstraintEditModel constraint in getEntityListAction.WhereConstraints.Constraint)
            {
                var value = GetParameterValue(constraint.PropertyParameter, getEntityListAction);
                searchFieldModels.Add(new SearchFieldModel() { Operator = constraint.Operator, PropertyName = constraint.PropertyName, Value = value });

            }

            var result = controllerService.GetSbel(getEntityListAction.TargetName, searchFieldModels, null, null, 0, 1000);

            var sbelSourceName = getEntityListAction.Name + ":" + getEntityListAction.TargetName;
            getEntityListAction.LocalVariables.Add(new ActionVariable() { Name = sbelSourceName, Variable = result, SourceAction = sbelSourceName });

        }

        /// <summary>
        /// Same lookup as for GetEntityListAction; RunUpdateListAction later reads the stored list
        /// by the same key.
        /// </summary>
        private async Task PreRunAction(UpdateEntityListAction updateEntityListAction)
        {
            List<SearchFieldModel> searchFieldModels = new List<SearchFieldModel>();
            foreach (ConstraintEditModel constraint in updateEntityListAction.WhereConstraints.Constraint)
            {
                var value = GetParameterValue(constraint.PropertyParameter, updateEntityListAction);
                searchFieldModels.Add(new SearchFieldModel() { Operator = constraint.Operator, PropertyName = constraint.PropertyName, Value = value });

            }

            var result = controllerService.GetSbel(updateEntityListAction.TargetName, searchFieldModels, null, null, 0, 1000);

            var sbelSourceName = updateEntityListAction.Name + ":" + updateEntityListAction.TargetName;
            updateEntityListAction.LocalVariables.Add(new ActionVariable() { Name = sbelSourceName, Variable = result, SourceAction = sbelSourceName });

        }
        /// <summary>
        /// Properties are set before saving; reversing the two steps would persist the old values.
        /// </summary>
        private async Task UpdateSbe(IBusinessEntity businessEntity, SilverParameters parameters)
        {

            SetSbeProperties(parameters, businessEntity);
            await controllerService.UpdateSbeAsync(businessEntity, suppressNotificaton, suppressNotificaton);
        }
        /// <summary>
        /// Overwrites each parameter's Value in place with its evaluated string, so
        /// SetSbeProperties can copy the values without evaluating again.
        /// </summary>
        private void MapUpdateParameters(SilverParameters parameters, IAction action)
        {
            foreach (var parameter in parameters.Parameters)
            {
                parameter.Value = GetParameterValue(parameter, action);
            }
        }

        /// <summary>
        /// Each parameter Name must match a property on the entity; the string Value is assigned as
        /// is.
        /// </summary>
        private void SetSbeProperties(SilverParameters parameters, IBusinessEntity businessEntity)
        {
            foreach (var parameter in parameters.Parameters)
            {
                businessEntity.Property(parameter.Name).Value = parameter.Value;
            }
        }

        /// <summary>
        /// A non-empty identifier takes precedence. Otherwise the where-constraints are searched
        /// and the first match is used. When nothing matches, a null variable is stored, which
        /// GetAvailableSource then treats as not found.
        /// </summary>
        private async Task PreRunAction(GetEntityAction getEntityAction)
        {
            var targetIdentifier = GetParameterValue(getEntityAction.TargetIdentifier, getEntityAction);

            SilverBusinessEntity sbe;
            if (!string.IsNullOrEmpty(targetIdentifier))
            {
                sbe = controllerService.GetSbe(getEntityAction.TargetName, targetIdentifier);
            }
            else
            {

                List<SearchFieldModel> searchFieldModels = new List<SearchFieldModel>();
                foreach (ConstraintEditModel constraint in getEntityAction.WhereConstraints.Constraint)
                {
                    var value = GetParameterValue(constraint.PropertyParameter, getEntityAction);
                    searchFieldModels.Add(new SearchFieldModel() { Operator = constraint.Operator, PropertyName = constraint.PropertyName, Value = value });
                }

                var result = controllerService.GetSbel(getEntityAction.TargetName, searchFieldModels, null, null, 0, 1000);
                sbe = result.FirstOrDefault();
            }




            var sbeSourceName = getEntityAction.Name + ":" + getEntityAction.TargetName;
            // The stored variable is the entity's Data rather than the wrapper, unlike the update
            // path below.
            getEntityAction.LocalVariables.Add(new ActionVariable() { Name = sbeSourceName, Variable = sbe?.Data, SourceAction = sbeSourceName });
        }




        /// <summary>
        /// Unlike the get path, there is no constraint fallback: an empty identifier stores a null
        /// variable. The wrapper itself is stored, which GetAvailableSource accepts because it also
        /// allows SilverBusinessEntity.
        /// </summary>
        private async Task PreRunAction(UpdateEntityAction updateEntity)
        {
            SilverBusinessEntity? sbe = null;
            var targetIdentifier = GetParameterValue(updateEntity.TargetIdentifier, updateEntity);
            if (!string.IsNullOrEmpty(targetIdentifier))
            {
                sbe = controllerService.GetSbe(updateEntity.TargetName, targetIdentifier);
            }

            var sbeSourceName = updateEntity.Name + ":" + updateEntity.TargetName;
            updateEntity.LocalVariables.Add(new ActionVariable() { Name = sbeSourceName, Variable = sbe, SourceAction = sbeSourceName });
        }


        /// <summary>
        /// A null parameter yields an empty string. Constant and All are evaluated without context,
        /// and Parameter against the action's variables. BusinessEntityVariable uses be, which
        /// every call in this class leaves at its null default. Any other type throws
        /// NotImplementedException.
        /// </summary>
        private string GetParameterValue(SilverParameter? parameter, IAction action, IBusinessEntity be = null)
        {
            if (parameter == null) return "";

            switch (parameter.ParameterType)
            {
                case SilverParameterType.All:
                case SilverParameterType.Constant:
                    return valueEvaluatorService.GetParameterValue(parameter);
                case SilverParameterType.Parameter:
                    return valueEvaluatorService.GetParameterValue(parameter, action);
                case SilverParameterType.BusinessEntityVariable:
                    return valueEvaluatorService.GetParameterValue(parameter, be);
                    
                default: throw new NotImplementedException("these types are not implemented yet!");
            }
        }
        
        /// <summary>
        /// Appends rather than replaces, so each mapped local gets a "Local:" prefixed name next to
        /// any entity variables already stored by PreRunAction.
        /// </summary>
        private void MapLocalVariables(IAction action)
        {
            foreach (var localVariable in action.GetLocalVariables())
            {
                var mappedVariable = GetMappedVariable(action, localVariable, "Local");
                action.LocalVariables.Add(mappedVariable);
            }
        }

        /// <summary>
        /// The result always carries the prefixed name; its Variable stays null when no source is
        /// found.
        /// </summary>
        private ActionVariable? GetMappedVariable(IAction action, ActionVariableMeta ipm, string prefix, IBusinessEntity businessEntity = null)
        {
            var actionVariable = new ActionVariable()
            {
                Name = prefix + ":" + ipm.Name
            };

            // This check is separate from the if/else chain below, so a list variable also reaches
            // the final else branch. There, an incoming variable with the same name replaces the
            // list.
            if (ipm.Variable == "BusinessEntityList")
            {
                var rememberedVariable = GetAvailableSource(action, ipm.Name);
                if (rememberedVariable != null)
                {
                    actionVariable.Variable = rememberedVariable.Variable as SilverBusinessEntityList;
                }

                actionVariable.BusinessEntityValue = ipm.BusinessEntityValue;
                actionVariable.SourceAction = ipm.SourceAction;
            }

            if (ipm.Variable == "BusinessEntityVariable")
            {
                // Unless an entity is passed in, it is looked up by the meta's SourceAction key,
                // such as "Save:Order".
                if (businessEntity == null)
                {
                    var rememberedVariable = GetAvailableSource(action, ipm.SourceAction);
                    if (rememberedVariable != null)
                    {
                        businessEntity = rememberedVariable.Variable as IBusinessEntity;
                    }
                }

                if (businessEntity != null)
                {
                    actionVariable.Variable = ValueEvaluatorService.ParseBusinessEntityVariable(businessEntity, ipm.BusinessEntityValue);

                    // When the parsed result is a property, BusinessEntityValue is set to the
                    // source key instead of the meta's own value.
                    if(actionVariable.Variable is BusinessEntityProperty)
                    {
                        actionVariable.BusinessEntityValue = ipm.SourceAction;
                    }
                }

                actionVariable.SourceAction = ipm.SourceAction;
            }
            else if (ipm.Variable == "Name")
            {
                actionVariable.Variable = action.Name;
            }
            else if (ipm.Variable == "Description")
            {
                actionVariable.Variable = action.Description;
            }
            else
            {
                // Incoming variables are checked before cascaded ones, so a direct parameter
                // shadows a cascaded one with the same name.
                var availableVariable = action.IncomingVariable.FirstOrDefault(x => x.Name == ipm.Name);
                if (availableVariable == null)
                {
                    availableVariable = action.IncomingCascadedVariables.FirstOrDefault(x => x.Name == ipm.Name);
                }

                if (availableVariable != null)
                {
                    actionVariable.Variable = availableVariable.Variable;
                }
            }



            return actionVariable;

        }

        /// <summary>
        /// Search order is local, incoming, cascaded, then index variables. The first entry with a
        /// matching SourceAction decides the result: if its Variable is not an entity, null is
        /// returned even if a later entry would have matched.
        /// </summary>
        private ActionVariable GetAvailableSource(IAction action, string sourceAction)
        {
            List<ActionVariable> availabeIncommingVariables = new();
            availabeIncommingVariables.AddRange(action.LocalVariables);
            availabeIncommingVariables.AddRange(action.IncomingVariable);
            availabeIncommingVariables.AddRange(action.IncomingCascadedVariables);
            availabeIncommingVariables.AddRange(action.IncomingIndexVariables);

            var av = availabeIncommingVariables.FirstOrDefault(x => x.SourceAction == sourceAction);
            if (av != null && (av.Variable is IBusinessEntity || av.Variable is SilverBusinessEntity))
            {
                return av;
            }
            else return null;
        }

    }
}
