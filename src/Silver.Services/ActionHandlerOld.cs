/*
 * Runs a configured chain of actions by walking each action's Action and SecondAction links. The
 * public entry points reset the per-run state and then call RunAction. RunAction first prefetches
 * the entities that fetch and update actions need, storing them in SourceSbes or SourceSbels under
 * "ActionName:TargetName" keys. It then maps variables from those stores into the action's local
 * variables and into its successors' incoming variables, and finally dispatches on the action
 * type. Branching actions (if, confirm, loop) pick which successor runs, and the host page is
 * reached through the OnRefreshRequest and OnConfirmRequest callbacks. All run state lives in
 * instance fields, so a new run on the same instance replaces the dictionaries of any run still in
 * progress.
 */
using Microsoft.AspNetCore.Components;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.SilverModels;
using System.Linq;
using Silver.Models.SilverRecords;
using Silver.Resources;

namespace Silver.Services
{
    /// <summary>
    /// Interprets action graphs through recursive async calls; each Run* handler continues the
    /// chain by calling RunAction on a successor.
    /// </summary>
    [Obsolete]
    public class ActionHandlerOld : IActionHandler
    {
        /// <summary>
        /// Invoked by RunRefreshAction with no null check, so the host must assign it before a
        /// chain containing a RefreshAction runs.
        /// </summary>
        public Action OnRefreshRequest { get; set; }
        /// <summary>
        /// Receives the action and a TaskCompletionSource; the chain stays suspended until the host
        /// completes it, with true or false choosing the confirm branch.
        /// </summary>
        public Action<AlertAction, TaskCompletionSource<bool>> OnConfirmRequest { get; set; }
        /// <summary>
        /// Entities keyed "ActionName:EntityName"; a value may be null when a lookup found no
        /// entity.
        /// </summary>
        public Dictionary<string, IBusinessEntity> SourceSbes { get; set; } = new Dictionary<string, IBusinessEntity>();
        public Dictionary<string, IBusinessEntity> IndexSbes { get; set; } = new Dictionary<string, IBusinessEntity>();
        public Dictionary<string, SilverBusinessEntityList> IndexSbels { get; set; } = new Dictionary<string, SilverBusinessEntityList>();
        /// <summary>
        /// Lists keyed "ActionName:TargetName"; loops, list updates, method callers and
        /// BusinessEntityList variables read them by that key.
        /// </summary>
        public Dictionary<string, SilverBusinessEntityList> SourceSbels { get; set; } = new Dictionary<string, SilverBusinessEntityList>();

        private readonly IUserService userService;
        private readonly IControllerService controllerService;
        private readonly IValueEvaluatorService valueEvaluatorService;
        private readonly INavigationService navigationService;
        private readonly NavigationManager navManager;
        private readonly IActionService actionService;
        /// <summary>
        /// Set by every entry point and only forwarded to actionService.RunMethodAction.
        /// </summary>
        private Application.SilverSolution solution;
        private ReturnAction returnAction;
        /// <summary>
        /// Passed as both flags to UpdateSbeAsync and InsertSbeAsync; false for user and event
        /// runs, true for background runs, and the inverse of IsUserInteractive for method runs.
        /// </summary>
        private bool suppressNotificaton = false;

        public ActionHandlerOld(IUserService userService, IControllerService controllerService, IValueEvaluatorService valueEvaluatorService, INavigationService navigationService, NavigationManager navManager, IActionService actionService)
        {
            this.userService = userService;
            this.controllerService = controllerService;
            this.valueEvaluatorService = valueEvaluatorService;
            this.navigationService = navigationService;
            this.navManager = navManager;
            this.actionService = actionService;
        }
        /// <summary>
        /// Seeds SourceSbes with the triggering entity so later variable metas can name it as their
        /// SourceAction; e.g. user action "Save" on entity "Order" is stored under "Save:Order".
        /// businessEntity is dereferenced, so it must not be null.
        /// </summary>
        public async Task RunUserAction(Application.SilverSolution solution, UserAction userAction, IBusinessEntity businessEntity)
        {
            suppressNotificaton = false;
            this.solution = solution;
            SourceSbes = new Dictionary<string, IBusinessEntity>();
            SourceSbes.Add($"{userAction.Name}:{businessEntity.Configuration.Name}", businessEntity);
            SourceSbels = new();
            await RunAction(userAction);
        }

        /// <summary>
        /// Runs the event chain only if the OR-of-AND constraint groups pass, evaluated against the
        /// event entity; on success it resets the stores and seeds them the same way RunUserAction
        /// does.
        /// </summary>
        public async Task RunEventAction(Application.SilverSolution solution, EventAction eventAction, SilverBusinessEntity? sbe = null)
        {
            suppressNotificaton = false;
            // When no group has any constraint, the gate is open. An empty group among non-empty
            // ones also passes: for groups [[], [c1]], the first group keeps andConstraintResult
            // true, so c1 is never evaluated.
            bool hasConstraints = eventAction.OrConstraint.Any(x => x.Constraint.Count > 0);
            bool orConstraintResult = false;
            foreach (var orConstraint in eventAction.OrConstraint)
            {
                bool andConstraintResult = true;
                foreach (var andConstraint in orConstraint.Constraint)
                {
                    // Forces the left side to be read as the property named PropertyName; these
                    // assignments mutate the shared constraint objects in place on every
                    // evaluation.
                    andConstraint.PropertyParameter.ParameterType = SilverParameterType.Property;
                    andConstraint.PropertyParameter.Value = andConstraint.PropertyName;
                    // With no sbe, null is passed as the entity to read from.
                    andConstraint.PropertyValue = valueEvaluatorService.GetParameterValue(andConstraint.PropertyParameter, sbe?.Data);
                    // The right side is resolved with the event action as context; no entity is
                    // passed for it.
                    andConstraint.ParamValue = GetParameterValue(andConstraint.PropertyValueParameter, eventAction);
                    var isTrueResult = valueEvaluatorService.EvaluateCondition(andConstraint);
                    if (!isTrueResult)
                    {
                        andConstraintResult = false;
                        break;
                    }
                }
                if (andConstraintResult)
                {
                    orConstraintResult = true;
                    break;
                }
            }
            // The non-short-circuit | evaluates both plain bools, which gives the same result as
            // ||.
            if (!hasConstraints | orConstraintResult)
            {
                this.solution = solution;
                SourceSbes = new Dictionary<string, IBusinessEntity>();
                SourceSbels = new Dictionary<string, SilverBusinessEntityList>();
                // Without sbe the key becomes "Name:", but nothing is stored under it.
                var sourceBseName = eventAction.Name + ":" + sbe?.Data.Configuration.Name;
                if (sbe != null)
                {
                    SourceSbes.Add(sourceBseName, sbe.Data);
                }
                await RunAction(eventAction);
            }
        }
        /// <summary>
        /// Works in three steps: prefetch data for fetch and update actions, map variables, then
        /// dispatch. The mapping must follow the prefetch because GetMappedVariable reads the
        /// entries the prefetch stores.
        /// </summary>
        private async Task RunAction(IAction action)
        {
            // Chains end here, because handlers pass their possibly null Action or SecondAction
            // straight in.
            if (action == null) return;
            switch (action)
            {
                case GetEntityAction getEntityAction:
                    await PreRunAction(getEntityAction);
                    break;
                case GetEntityListAction getEntityListAction:
                    await PreRunAction(getEntityListAction);
                    break;
                case UpdateEntityAction updateEntity:
                    await PreRunAction(updateEntity);
                    break;
                case UpdateEntityListAction updateEntityList:
                    await PreRunAction(updateEntityList);
                    break;
            }

            // A created entity exists only after the insert, so RunCreateEntityAction does its own
            // mapping afterwards.
            if (action is not (CreateEntityAction))
            {
                MapLocalVariables(action);
                if (action.Action != null) MapIncommingVariables(action, action.Action);
                // Two-exit actions (if, confirm, loop) also pre-map the alternative successor, so
                // either branch finds its incoming variables.
                if (action is IDoubleExitAction deA && deA.SecondAction != null)
                {
                    MapIncommingVariables(action, deA.SecondAction);
                }
            }
            // An action type matched by no case ends the chain without running any successor.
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
                // The entity was already loaded in the prefetch step, so only the successor
                // remains to run.
                case GetEntityAction getEntityAction:
                    await RunAction(getEntityAction.Action);
                    break;
                case CreateEntityAction createEntityAction:
                    await RunCreateEntityAction(createEntityAction);
                    break;
                case GetEntityListAction getEntityListAction:
                    await RunAction(getEntityListAction.Action);
                    break;
                case UpdateEntityAction updateEntity:
                    await RunUpdateAction(updateEntity);
                    break;
                case UpdateEntityListAction updateEntity:
                    await RunUpdateListAction(updateEntity);
                    break;
                case IfAction ifAction:
                    await RunIfAction(ifAction);
                    break;
                case LoopAction loopAction:
                    await RunLoopAction(loopAction);
                    break;
                // Both loop controls call SetParentLoopToBreak on their LoopTarget and return
                // without a successor; RunLoopAction reads the resulting Break and Continue flags
                // once the body returns.
                case BreakLoop breakLoop:
                    breakLoop.SetParentLoopToBreak(breakLoop.LoopTarget);
                    return;
                case ContinueLoop continueLoop:
                    continueLoop.SetParentLoopToBreak(continueLoop.LoopTarget);
                    return;
                case RefreshAction refreshAction:
                    await RunRefreshAction(refreshAction);
                    break;
                case ConfirmAction confirmAction:
                    await RunConfirmAction(confirmAction);
                    break;
                case AlertAction alertAction:
                    await RunAlertAction(alertAction);
                    break;
                case MethodCallerAction methodCaller:
                    await RunMethodCaller(methodCaller);
                    break;
            }
        }
        /// <summary>
        /// Builds the argument list for a named method. Scalar types are resolved from the meta's
        /// parameter, and entity or list types are taken from the stores by SourceAction. Types are
        /// compared case-insensitively through ToLower.
        /// </summary>
        private async Task RunMethodCaller(MethodCallerAction methodCaller)
        {
            var requiredAr = new List<ActionVariable>();
            foreach (var ra in methodCaller.RequiredParameters)
            {
                var newAr = new ActionVariable() { Name = ra.Name };
                switch (ra.Type.ToLower())
                {
                    case "string":
                    case "int":
                    case "bool":
                        // Scalar entries must be ActionVariableDynamicMeta, otherwise the cast
                        // throws InvalidCastException.
                        newAr.Variable = GetParameterValue(((ActionVariableDynamicMeta)ra).Parameter, methodCaller);
                        break;
                    case "businessentity":
                        // A SourceAction missing from the store throws KeyNotFoundException.
                        var be = SourceSbes[ra.SourceAction];
                        newAr.Variable = be;
                        break;
                    case "businessentitylist":
                        var sbel = SourceSbels[ra.SourceAction];
                        newAr.Variable = sbel;
                        break;
                }
                // An unknown type string still adds an entry, with only Name set.
                requiredAr.Add(newAr);
            }
            await actionService.RunMethodAction(solution, methodCaller.MethodName, requiredAr);
        }

        /// <summary>
        /// Asks the host to refresh before continuing, so successors run after the refresh request
        /// is issued.
        /// </summary>
        private async Task RunRefreshAction(RefreshAction refreshAction)
        {
            OnRefreshRequest();
            if (refreshAction.Action != null)
            {
                await RunAction(refreshAction.Action);
            }
        }

        /// <summary>
        /// Turns each where constraint into a SearchFieldModel, using the value resolved in this
        /// action's context, and stores the matching list. Overwriting an existing key lets the
        /// action run again, for example inside a loop, whereas Add alone would throw
        /// ArgumentException on the duplicate key.
        /// </summary>
        private async Task PreRunAction(GetEntityListAction getEntityListAction)
        {
            List<SearchFieldModel> searchFieldModels = new();
            foreach (var constraint in getEntityListAction.WhereConstraints.Constraint)
            {
                var value = GetParameterValue(constraint.PropertyParameter, getEntityListAction);
                searchFieldModels.Add(new SearchFieldModel() { Operator = constraint.Operator, PropertyName = constraint.PropertyName, Value = value });
            }
            var result = controllerService.GetSbel(getEntityListAction.TargetName, searchFieldModels);
            var sbelSourceName = getEntityListAction.Name + ":" + getEntityListAction.TargetName;
            if (SourceSbels.ContainsKey(sbelSourceName))
            {
                SourceSbels[sbelSourceName] = result;
            }
            else
            {
                SourceSbels.Add(sbelSourceName, result);
            }
        }
        /// <summary>
        /// Same query-and-store pattern as for GetEntityListAction; RunUpdateListAction later reads
        /// the list under the same key.
        /// </summary>
        private async Task PreRunAction(UpdateEntityListAction updateEntityListAction)
        {
            List<SearchFieldModel> searchFieldModels = new();
            foreach (var constraint in updateEntityListAction.WhereConstraints.Constraint)
            {
                var value = GetParameterValue(constraint.PropertyParameter, updateEntityListAction);
                searchFieldModels.Add(new SearchFieldModel() { Operator = constraint.Operator, PropertyName = constraint.PropertyName, Value = value });
            }
            var result = controllerService.GetSbel(updateEntityListAction.TargetName, searchFieldModels);
            var sbelSourceName = updateEntityListAction.Name + ":" + updateEntityListAction.TargetName;
            if (SourceSbels.ContainsKey(sbelSourceName))
            {
                SourceSbels[sbelSourceName] = result;
            }
            else
            {
                SourceSbels.Add(sbelSourceName, result);
            }
        }
        /// <summary>
        /// Loads one entity by TargetIdentifier when that resolves to a non-empty string, e.g. "42"
        /// gives GetSbe(TargetName, "42"). Otherwise it takes the first match of the where
        /// constraints.
        /// </summary>
        private async Task PreRunAction(GetEntityAction getEntityAction)
        {
            string targetIdentifier = GetParameterValue(getEntityAction.TargetIdentifier, getEntityAction);
            SilverBusinessEntity sbe;
            if (!string.IsNullOrEmpty(targetIdentifier))
            {
                sbe = controllerService.GetSbe(getEntityAction.TargetName, targetIdentifier);
            }
            else
            {
                List<SearchFieldModel> searchFieldModels = new();
                foreach (var constraint in getEntityAction.WhereConstraints.Constraint)
                {
                    var value = GetParameterValue(constraint.PropertyParameter, getEntityAction);
                    searchFieldModels.Add(new SearchFieldModel { Operator = constraint.Operator, PropertyName = constraint.PropertyName, Value = value });
                }
                var result = controllerService.GetSbel(getEntityAction.TargetName, searchFieldModels);
                // No match gives null, which is stored as a null entry under the key.
                sbe = result.FirstOrDefault();
            }
            var sbeSourceName = getEntityAction.Name + ":" + getEntityAction.TargetName;
            if (SourceSbes.ContainsKey(sbeSourceName))
            {
                SourceSbes[sbeSourceName] = sbe?.Data;
            }
            else
            {
                SourceSbes.Add(sbeSourceName, sbe?.Data);
            }
        }
        /// <summary>
        /// Looks up the entity by identifier only; an empty identifier stores null under the key
        /// that RunUpdateAction reads.
        /// </summary>
        private async Task PreRunAction(UpdateEntityAction updateEntity)
        {
            SilverBusinessEntity sbe = null;
            string targetIdentifier = GetParameterValue(updateEntity.TargetIdentifier, updateEntity);
            if (!string.IsNullOrEmpty(targetIdentifier))
            {
                sbe = controllerService.GetSbe(updateEntity.TargetName, targetIdentifier);
            }
            var sbeSourceName = updateEntity.Name + ":" + updateEntity.TargetName;
            if (SourceSbes.ContainsKey(sbeSourceName))
            {
                SourceSbes[sbeSourceName] = sbe?.Data;
            }
            else
            {
                SourceSbes.Add(sbeSourceName, sbe?.Data);
            }
        }
        /// <summary>
        /// Rebuilds the list on every run, so values from an earlier pass, such as a previous loop
        /// iteration, do not linger.
        /// </summary>
        private void MapLocalVariables(IAction action)
        {
            action.LocalVariables = new List<ActionVariable>();
            foreach (var ipm in action.GetLocalVariables())
            {
                var pm = GetMappedVariable(action, ipm, "Local");
                action.LocalVariables.Add(pm);
            }
        }
        /// <summary>
        /// Builds one variable named "prefix:metaName", e.g. prefix "Local" and meta "Total" give
        /// "Local:Total". The value comes from a stored list, an entity path, the action's Name or
        /// Description, or a same-named incoming variable.
        /// </summary>
        private ActionVariable GetMappedVariable(IAction action, ActionVariableMeta ipm, string prefix, IBusinessEntity? businessEntity = null)
        {
            ActionVariable pm = new() { Name = prefix + ":" + ipm.Name };
            if (ipm.Variable == "BusinessEntityList")
            {
                // A missing list key throws KeyNotFoundException.
                var valueGotFromList = SourceSbels[ipm.SourceAction];
                pm.BusinessEntityValue = ipm.SourceAction;
                pm.Variable = valueGotFromList;
            }
            // This is a separate if, so a BusinessEntityList meta also reaches the else below, and
            // a same-named incoming variable found there replaces the list.
            if (ipm.Variable == "BusinessEntityVariable")
            {
                // RunLoopAction passes the current iteration's entity; every other caller falls
                // back to the store.
                if (businessEntity == null)
                {
                    businessEntity = SourceSbes[ipm.SourceAction];
                }
                pm.Variable = ParseBusinessEntityVariable(businessEntity, ipm.BusinessEntityValue);
                // The source action is recorded only when the path yields a
                // BusinessEntityProperty, i.e. a bare "Entity.Properties.X" path.
                if (pm.Variable is BusinessEntityProperty bep)
                {
                    pm.BusinessEntityValue = ipm.SourceAction;
                }
            }
            else
            {
                if (ipm.Variable == "Name")
                {
                    pm.Variable = action.Name;
                }
                else if (ipm.Variable == "Description")
                {
                    pm.Variable = action.Description;
                }
                else
                {
                    // Names must match exactly. Entries built by MapIncommingVariables carry
                    // "Parameter:" or "Cascaded:" prefixes, so the meta name must include that
                    // prefix to find them. When nothing matches, Variable stays unset.
                    var actionver = action.IncomingVariable.FirstOrDefault(x => x.Name == ipm.Name);

                    if (actionver == null)
                    {
                        actionver = action.IncomingCascadedVariables.FirstOrDefault(x => x.Name == ipm.Name);
                    }
                    if (actionver != null)
                        pm.Variable = actionver.Variable;
                }
            }
            return pm;
        }
        /// <summary>
        /// Replaces the child's incoming lists with values computed in the parent's context.
        /// </summary>
        private void MapIncommingVariables(IAction parentAction, IAction childActon)
        {
            childActon.IncomingVariable = new List<ActionVariable>();
            childActon.IncomingCascadedVariables = new List<ActionVariable>();
            foreach (var outgoingVariables in parentAction.OutgoingVariablesMeta)
            {
                var pm = GetMappedVariable(parentAction, outgoingVariables, "Parameter");
                childActon.IncomingVariable.Add(pm);
            }
            foreach (var outgoingVariables in parentAction.OutgoingCascadedVariablesMeta)
            {
                var pm = GetMappedVariable(parentAction, outgoingVariables, "Cascaded");
                childActon.IncomingCascadedVariables.Add(pm);
            }
            // Inherited cascaded variables are appended after the parent's new ones. Because
            // lookups use FirstOrDefault, a newer cascaded variable hides an older one of the same
            // name, while all of them flow down the chain.
            childActon.IncomingCascadedVariables.AddRange(parentAction.IncomingCascadedVariables);
        }
        /// <summary>
        /// Null parameters resolve to an empty string. Static and Query values need no context,
        /// Variable values are read from the action, and Property values from be. Any other type
        /// throws NotImplementedException.
        /// </summary>
        private string GetParameterValue(SilverParameter parameter, IAction action, IBusinessEntity be = null)
        {
            if (parameter == null)
            {
                return "";
            }
            switch (parameter.ParameterType)
            {
                case SilverParameterType.Static:
                case SilverParameterType.Query:
                    return valueEvaluatorService.GetParameterValue(parameter);
                case SilverParameterType.Variable:
                    return valueEvaluatorService.GetParameterValue(parameter, action);
                case SilverParameterType.Property:
                    return valueEvaluatorService.GetParameterValue(parameter, be);
                default:
                    throw new NotImplementedException("these types are not implemented yet!");
            }
        }
        /// <summary>
        /// Resolves a dotted path rooted at the entity's configuration name, e.g. for "Order":
        /// "Order" gives the entity, "Order.PrimaryKey" the key string, "Order.Properties.Total"
        /// the property, and "Order.Properties.Total.Label" its label text. An unmatched path
        /// returns null.
        /// </summary>
        private object ParseBusinessEntityVariable(IBusinessEntity be, string parseString)
        {
            if (parseString == null || parseString == be.Configuration.Name)
            {
                return be;
            }
            if (parseString.StartsWith(be.Configuration.Name + ".PrimaryKey"))
            {
                return be.KeyProperty.ValueToString;
            }
            if (parseString.StartsWith(be.Configuration.Name + ".Attributes"))
            {
                // "UiName" is tested before "Name" because it also ends with "Name".
                if (parseString.EndsWith("UiName")) return be.Configuration.UiName;
                if (parseString.EndsWith("Name")) return be.Configuration.Name;
                if (parseString.EndsWith("PrimaryKey")) return be.KeyProperty.ValueToString;
            }
            if (parseString.StartsWith(be.Configuration.Name + ".Properties"))
            {
                var path = parseString.Replace(be.Configuration.Name + ".Properties.", "");
                if (!path.Contains("."))
                    return be.Property(path);
                else
                {
                    // Only the first two segments are used: "Total.Label.Extra" resolves like
                    // "Total.Label". An unknown member name falls through to null.
                    var propertyMemberParts = path.Split('.');
                    var propertyName = propertyMemberParts[0];
                    var propertyMemberName = propertyMemberParts[1];
                    switch (propertyMemberName)
                    {
                        case "Name":
                            return be.Property(propertyName).Name;
                        case "Label":
                            return be.Property(propertyName).Mapping.Label.LabelText;
                        case "HeaderText":
                            return be.Property(propertyName).Mapping.Label.HeaderText;
                        case "PropertyIcon":
                            return be.Property(propertyName).Mapping.Label.Icon;
                        case "ValueToString":
                            return be.Property(propertyName).ValueToString;
                        case "Value":
                            return be.Property(propertyName).Value;
                        case "NavigationUrl":
                            return be.Property(propertyName).Mapping.Label.NavigationUrl;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the resolved values into the entity, then persists it, passing the suppress flag
        /// for both notification arguments.
        /// </summary>
        private async Task UpdateSbe(IBusinessEntity businessEntity, SilverParameters parameters)
        {
            SetSbeProperties(parameters, businessEntity);
            await controllerService.UpdateSbeAsync(businessEntity, suppressNotificaton, suppressNotificaton);
        }
        /// <summary>
        /// Overwrites each parameter's Value with its resolved value in the action's context;
        /// SetSbeProperties reads these values, so this must run first.
        /// </summary>
        private void MapUpdateParameters(SilverParameters parameters, IAction action)
        {
            foreach (var parameter in parameters.Parameters)
            {
                parameter.Value = GetParameterValue(parameter, action);
            }
        }
        /// <summary>
        /// Each parameter's Name must match a property of the entity.
        /// </summary>
        private void SetSbeProperties(SilverParameters parameters, IBusinessEntity businessEntity)
        {
            foreach (var parameter in parameters.Parameters)
            {
                businessEntity.Property(parameter.Name).Value = parameter.Value;
            }
        }
        /// <summary>
        /// forceLoad true reloads the current URI from the server; no successor runs afterwards.
        /// </summary>
        private void RunReload()
        {
            navManager.NavigateTo(navManager.Uri, true);
        }
        /// <summary>
        /// Builds the URL and navigates without forcing a load or replacing the history entry; no
        /// successor runs.
        /// </summary>
        private async Task RunNavigationAction(NavigationAction navigationAction)
        {
            await Task.Run(() =>
            {
                var navigationModel = navigationService.CunstructNavigationUrl(navigationAction);
                navManager.NavigateTo(navigationModel, false, false);
            });
        }
        private async Task RunDelayAction(DelayAction delayAction)
        {
            // Seconds is converted to milliseconds, e.g. 3 gives 3000.
            await Task.Delay(delayAction.Seconds * 1000);
            await RunAction(delayAction.Action);
        }
        private async Task RunToastAction(ToastAction toastAction)
        {
            // Title and message are resolved in the toast action's own context before the
            // notification is raised.
            string messageText = GetParameterValue(toastAction.Message, toastAction);
            string title = GetParameterValue(toastAction.Title, toastAction); ;
            userService.SetNotification(new Notification() { Title = title, Message = messageText, TypeOfNotification = toastAction.ToastType });
            await RunAction(toastAction.Action);
        }
        /// <summary>
        /// Runs the body (SecondAction) once for each entity of SourceSbels[LoopTarget], then runs
        /// the exit Action. Each iteration supplies fresh index variables named
        /// "Index:{SourceAction}:{name}", read from the current entity. For example, with three
        /// entities and a break in the second iteration, the body runs twice and then the exit
        /// runs.
        /// </summary>
        private async Task RunLoopAction(LoopAction loopAction)
        {
            var loopSbel = SourceSbels[loopAction.LoopTarget];
            foreach (SilverBusinessEntity sbe in loopSbel)
            {
                List<ActionVariable> indexVariables = new();
                foreach (var indexVM in loopAction.OutgoingIndexVariablesMeta)
                {
                    var actionVariable = GetMappedVariable(loopAction, indexVM, $"Index:{indexVM.SourceAction}", sbe.Data);
                    indexVariables.Add(actionVariable);
                }
                if (loopAction.SecondAction != null)
                {
                    loopAction.SecondAction.PassOnIndexVariables(indexVariables);
                    await RunAction(loopAction.SecondAction);
                    // The flags are cleared as soon as they are read, so a later run of the same
                    // loop starts clean.
                    if (loopAction.Break)
                    {
                        loopAction.Break = false;
                        break;
                    }
                    else if (loopAction.Continue)
                    {
                        loopAction.Continue = false;
                    }
                    else
                    {
                        // If a flag is still set on a loop found by GetLoopsInChain, the break or
                        // continue targets another loop. This loop then returns without running
                        // its exit and leaves the flag for that loop to see.
                        List<LoopAction> listOfLoopInChain = new();
                        loopAction.GetLoopsInChain(ref listOfLoopInChain);
                        if (listOfLoopInChain.Any(x => x.Break || x.Continue))
                        {
                            loopAction.IndexVariables = new();
                            return;
                        }
                    }
                }
            }
            // Index variables are cleared before the exit runs, so actions after the loop do not
            // see the last entity's values.
            loopAction.IndexVariables = new();
            await RunAction(loopAction.Action);
        }
        /// <summary>
        /// OR-of-AND evaluation like RunEventAction, except both sides are resolved in the if
        /// action's context. No constraints at all selects Action, and failed constraints select
        /// SecondAction.
        /// </summary>
        private async Task RunIfAction(IfAction ifAction)
        {
            bool hasConstraints = ifAction.OrConstraint.Any(x => x.Constraint.Count > 0);
            bool orConstraintResult = false;
            foreach (var orConstraint in ifAction.OrConstraint)
            {
                bool andConstraintResult = true;
                foreach (var andConstraint in orConstraint.Constraint)
                {
                    andConstraint.PropertyValue = GetParameterValue(andConstraint.PropertyParameter, ifAction);
                    andConstraint.ParamValue = GetParameterValue(andConstraint.PropertyValueParameter, ifAction);
                    var isTrueResult = valueEvaluatorService.EvaluateCondition(andConstraint);
                    if (!isTrueResult)
                    {
                        andConstraintResult = false;
                        break;
                    }
                }
                if (andConstraintResult)
                {
                    orConstraintResult = true;
                    break;
                }
            }
            if (!hasConstraints | orConstraintResult)
            {
                await RunAction(ifAction.Action);
            }
            else
            {
                await RunAction(ifAction.SecondAction);
            }
        }
        /// <summary>
        /// Resolves title and message into their Result fields for the host to display, then waits
        /// until the host completes the task. true runs Action and false runs SecondAction; a task
        /// that is never completed leaves the chain waiting.
        /// </summary>
        private async Task RunConfirmAction(ConfirmAction confirmAction)
        {
            await Task.Delay(100);
            confirmAction.Message.Result = GetParameterValue(confirmAction.Message, confirmAction);
            confirmAction.Title.Result = GetParameterValue(confirmAction.Title, confirmAction);
            TaskCompletionSource<bool> taskCompilationResult = new();
            OnConfirmRequest(confirmAction, taskCompilationResult);
            var result = await taskCompilationResult.Task;
            if (result == true)
            {
                await RunAction(confirmAction.Action);
            }
            else
            {
                await RunAction(confirmAction.SecondAction);
            }
        }
        /// <summary>
        /// Uses the same host handshake as a confirm, but the answer is ignored and Action always
        /// follows.
        /// </summary>
        private async Task RunAlertAction(AlertAction confirmAction)
        {
            await Task.Delay(100);
            confirmAction.Message.Result = GetParameterValue(confirmAction.Message, confirmAction);
            confirmAction.Title.Result = GetParameterValue(confirmAction.Title, confirmAction);
            TaskCompletionSource<bool> taskCompilationResult = new();
            OnConfirmRequest(confirmAction, taskCompilationResult);
            var result = await taskCompilationResult.Task;
            await RunAction(confirmAction.Action);
        }
        /// <summary>
        /// Writes resolved values into the prefetched entity and persists it. Incoming variables
        /// are then mapped again, so string values read from the entity, such as ValueToString,
        /// reflect the update.
        /// </summary>
        private async Task RunUpdateAction(UpdateEntityAction updateEntityAction)
        {
            MapUpdateParameters(updateEntityAction.UpdateParameters, updateEntityAction);
            var sbeSourceName = updateEntityAction.Name + ":" + updateEntityAction.TargetName;
            var be = SourceSbes[sbeSourceName];

            await UpdateSbe(be, updateEntityAction.UpdateParameters);

            if (updateEntityAction.Action != null)
            {
                MapIncommingVariables(updateEntityAction, updateEntityAction.Action);
                await RunAction(updateEntityAction.Action);
            }
        }
        /// <summary>
        /// Creates, fills and inserts a new entity, then stores it under "Name:TargetName". Only
        /// after that are the local and successor variables mapped, since RunAction skips mapping
        /// for this type.
        /// </summary>
        private async Task RunCreateEntityAction(CreateEntityAction createEntityAction)
        {
            MapUpdateParameters(createEntityAction.CreateParameters, createEntityAction);
            var newSbe = controllerService.GetNewSbe(createEntityAction.TargetName);
            SetSbeProperties(createEntityAction.CreateParameters, newSbe.Data);
            await controllerService.InsertSbeAsync(newSbe.Data, suppressNotificaton, suppressNotificaton);

            var sbeSourceName = createEntityAction.Name + ":" + createEntityAction.TargetName;
            if (SourceSbes.ContainsKey(sbeSourceName))
            {
                SourceSbes[sbeSourceName] = newSbe.Data;
            }
            else
            {
                SourceSbes.Add(sbeSourceName, newSbe.Data);
            }
            MapLocalVariables(createEntityAction);

            if (createEntityAction.Action != null)
            {
                MapIncommingVariables(createEntityAction, createEntityAction.Action);
                await RunAction(createEntityAction.Action);
            }
        }
        /// <summary>
        /// Updates each entity of the prefetched list in turn, awaiting every save before the next;
        /// the successor keeps the variables mapped before dispatch.
        /// </summary>
        private async Task RunUpdateListAction(UpdateEntityListAction updateEntityListAction)
        {
            MapUpdateParameters(updateEntityListAction.UpdateParameters, updateEntityListAction);
            var sourceName = updateEntityListAction.Name + ":" + updateEntityListAction.TargetName;
            var sbel = SourceSbels[sourceName];
            foreach (var sbe in sbel!)
            {
                await UpdateSbe(sbe.Data, updateEntityListAction.UpdateParameters);
            }
            if (updateEntityListAction.Action != null)
            {
                await RunAction(updateEntityListAction.Action);
            }
        }

        #region Background Action
        /// <summary>
        /// Runs with notifications suppressed and empty stores.
        /// </summary>
        public async Task RunBackgroundAction(Application.SilverSolution solution, BackgroundAction bgAction)
        {
            suppressNotificaton = true;
            this.solution = solution;
            SourceSbes = new Dictionary<string, IBusinessEntity>();
            SourceSbels = new Dictionary<string, SilverBusinessEntityList>();
            await RunAction(bgAction);
        }
        #endregion

        #region MethodAction

        /// <summary>
        /// Suppresses notifications unless the method is user-interactive. The caller's variables
        /// become the method's IncomingVariable, so GetMappedVariable can find them by exact name.
        /// </summary>
        internal async Task<ReturnAction> RunMethodAction(Application.SilverSolution solution, MethodAction method, List<ActionVariable> requiredActionVariables)
        {
            suppressNotificaton = !method.IsUserInteractive;
            this.solution = solution;
            SourceSbes = new Dictionary<string, IBusinessEntity>();
            SourceSbels = new Dictionary<string, SilverBusinessEntityList>();

            method.IncomingVariable = requiredActionVariables;
            await RunAction(method);
            return returnAction;
        }
        #endregion
    }
}
