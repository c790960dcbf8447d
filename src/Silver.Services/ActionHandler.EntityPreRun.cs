/*
 * Prepares actions before they run. It queries lookups, business entity lists and single entities
 * through controllerService, then publishes a fixed set of "Local" ActionVariables on each action,
 * keyed by LocalName. Each PreRunAction overload resolves its constraints and pagination through
 * GetParameterValue and ResolvePaginationValue. It rethrows OutgoingAuthorizationProblemException
 * and turns any other exception into failure state on the action, so the local variables are still
 * built afterwards. MapUpdateParameters fills parameter results before SetSbeProperties copies
 * them onto an entity, and the GetMappedVariable overloads resolve variable metadata against a
 * file, a business entity or variables already on the action.
 */
using System.Data;
using System.Globalization;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Extensions;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.DataManager;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;
using Silver.Security;

namespace Silver.Services;

public partial class ActionHandler
{
    /// <summary>
    /// Builds one lookup filter per constraint, with its value resolved as a string, and fetches
    /// rows for the lookup. Here both Skip and Take accept zero, unlike the entity list overloads
    /// below.
    /// </summary>
    private async Task PreRunAction(GetLookupAction getLookupAction)
    {
        int count = 0;
        var failedMessage = "";

        var resultFound = false;
        DataTable? result = null;

        try
        {
            // A fresh list on every run keeps variables from an earlier run from piling up.
            getLookupAction.LocalVariables = new List<ActionVariable>();

            var lookupFilters = new SilverLookUpFilters();
            var lookupConfig = solution.GetLookupConfiguration(getLookupAction.TargetName);

            foreach (var constraint in getLookupAction.Constraints.Constraint)
            {
                lookupFilters.Add(new SilverLookUpFilter(constraint.PropertyParameter.Value,
                    GetParameterValue(constraint.PropertyValueParameter, getLookupAction),
                    constraint.Operator));
            }

            // A Skip or Take that resolves to "-1" or "abc" throws InvalidOperationException,
            // which the general catch below turns into an action failure.
            int skip = ResolvePaginationValue(getLookupAction.SkipParameter, getLookupAction.Skip, getLookupAction, "Skip", allowZero: true);
            int take = ResolvePaginationValue(getLookupAction.TakeParameter, getLookupAction.Take, getLookupAction, "Take", allowZero: true);

            result = await controllerService.GetLookup(solution, getLookupAction.TargetName, lookupFilters, skip, take);

            var dataTableSourceAction = getLookupAction.Name + ":" + getLookupAction.TargetName;

            // A null table and an empty table both count as not found, and count then stays 0.
            resultFound = result != null && result.Rows.Count > 0;

            getLookupAction.ResultFoundStatus = resultFound;
            
            if (resultFound)
            {
                count = result.Rows.Count;
            }
            else
            {
                // An empty result with no controller errors is not a failure: ResultFound is false
                // and FailedMessage stays an empty string.
                if (controllerService.Errors.Count > 0)
                {
                    // Only the first controller error message is kept.
                    failedMessage = controllerService.Errors.FirstOrDefault()!.Message;
                    SetActionFailure(getLookupAction, failedMessage);
                }
            }
        }
        catch (OutgoingAuthorizationProblemException)
        {
            // Authorization problems go to the caller unchanged; every other exception becomes
            // failure state on the action.
            throw;
        }
        catch (Exception e)
        {
            SetActionFailure(getLookupAction, e.Message);
        }

        

        // Runs even after a failure, so later actions still see ResultFound false, ResultCount 0
        // and the failure status and message. Any unknown local name yields null.
        foreach (var localVariablesMeta in getLookupAction.GetLocalVariables())
        {
            var av = new ActionVariable(getLookupAction, localVariablesMeta, "Local");

            av.Variable = localVariablesMeta.LocalName switch
            {
                "ActionName" => getLookupAction.Name,
                "ActionDescription" => getLookupAction.Description,
                "LookupName" => getLookupAction.TargetName,
                "ResultCount" => count,
                "ResultFound" => resultFound,
                "FailedMessage" => failedMessage,
            
                "LocalDataTable" => result,
                "Success" => getLookupAction.SuccessStatus,
                "Error" => getLookupAction.ErrorMessage,
                _ => null
            };

            getLookupAction.LocalVariables.Add(av);
        }
    }

    /// <summary>
    /// Get BusinessEntityList
    /// </summary>
    /// <param name="updateEntityListAction"></param>
    private async Task PreRunAction(UpdateEntityListAction updateEntityListAction)
    {
        // Stays null when the query throws, so LocalBusinessEntityList is then null.
        SilverBusinessEntityList result = null;
        try
        {
            updateEntityListAction.LocalVariables = new List<ActionVariable>();
            List<SearchFieldModel> searchFieldModels = new List<SearchFieldModel>();
            // Each where constraint becomes a SearchFieldModel holding its operator, property name
            // and resolved string value.
            foreach (ConstraintEditModel constraint in updateEntityListAction.WhereConstraints.Constraint)
            {
                var value = GetParameterValue(constraint.PropertyValueParameter, updateEntityListAction);
                searchFieldModels.Add(new SearchFieldModel()
                {
                    Operator = constraint.Operator,
                    PropertyName = constraint.PropertyName,
                    Value = value
                });
            }

            int skip = ResolvePaginationValue(updateEntityListAction.SkipParameter, updateEntityListAction.Skip, updateEntityListAction, "Skip", allowZero: true);
            // Take must be at least 1 here, so a Take of 0 fails the action while a Skip of 0 is
            // accepted.
            int take = ResolvePaginationValue(updateEntityListAction.TakeParameter, updateEntityListAction.Take, updateEntityListAction, "Take", allowZero: false);

            result = await controllerService.GetSbelAsync(updateEntityListAction.TargetName, searchFieldModels, startRow: skip, take: take);
            // Reached only when the fetch succeeds; an exception skips this log.
            await LogDebug(updateEntityListAction, ActionLogPoint.Post);
        }
        catch (OutgoingAuthorizationProblemException)
        {
            throw;
        }
        catch (Exception e)
        {
            // Records the failure directly on the status fields instead of going through
            // SetActionFailure.
            updateEntityListAction.SuccessStatus = false;
            updateEntityListAction.ErrorMessage = e.Message;
        }

        // Built whether or not the fetch succeeded; names outside the switch get null.
        foreach (ActionVariableMeta localVariablesMeta in updateEntityListAction.GetLocalVariables())
        {
            var av = new ActionVariable(updateEntityListAction, localVariablesMeta, "Local");
            av.Variable = localVariablesMeta.LocalName switch
            {
                "ActionName" => updateEntityListAction.Name,
                "ActionDescription" => updateEntityListAction.Description,
                "TargetName" => updateEntityListAction.TargetName,

                                    "LocalBusinessEntityList" => result,
                "Success" => updateEntityListAction.SuccessStatus,
                "Error" => updateEntityListAction.ErrorMessage,
                _ => null
            };

            updateEntityListAction.LocalVariables.Add(av);
        }
    }

    private async Task PreRunAction(DeleteEntityListAction deleteEntityListAction)
    {
        SilverBusinessEntityList result = null;
        try
        {
            deleteEntityListAction.LocalVariables = new List<ActionVariable>();
            List<SearchFieldModel> searchFieldModels = new List<SearchFieldModel>();
            // With no where constraints the search list stays empty, so the fetch runs without
            // filters.
            if (deleteEntityListAction.WhereConstraints != null)
            {
                foreach (ConstraintEditModel constraint in deleteEntityListAction.WhereConstraints.Constraint)
                {
                    var value = GetParameterValue(constraint.PropertyValueParameter, deleteEntityListAction);
                    searchFieldModels.Add(new SearchFieldModel()
                    {
                        Operator = constraint.Operator,
                        PropertyName = constraint.PropertyName,
                        Value = value
                    });
                }
            }

            int skip = ResolvePaginationValue(deleteEntityListAction.SkipParameter, deleteEntityListAction.Skip, deleteEntityListAction, "Skip", allowZero: true);
            // Same rule as the update overload: Take must be greater than zero.
            int take = ResolvePaginationValue(deleteEntityListAction.TakeParameter, deleteEntityListAction.Take, deleteEntityListAction, "Take", allowZero: false);

            result = await controllerService.GetSbelAsync(deleteEntityListAction.TargetName, searchFieldModels, startRow: skip, take: take);
            await LogDebug(deleteEntityListAction, ActionLogPoint.Post);
        }
        catch (OutgoingAuthorizationProblemException)
        {
            throw;
        }
        catch (Exception e)
        {
            deleteEntityListAction.SuccessStatus = false;
            deleteEntityListAction.ErrorMessage = e.Message;
        }

        foreach (ActionVariableMeta localVariablesMeta in deleteEntityListAction.GetLocalVariables())
        {
            var av = new ActionVariable(deleteEntityListAction, localVariablesMeta, "Local");
            av.Variable = localVariablesMeta.LocalName switch
            {
                "ActionName" => deleteEntityListAction.Name,
                "ActionDescription" => deleteEntityListAction.Description,
                "TargetName" => deleteEntityListAction.TargetName,
                "SbeDeleteCount" => result?.Count,

                "LocalBusinessEntityList" => result,
                "Success" => deleteEntityListAction.SuccessStatus,
                "Error" => deleteEntityListAction.ErrorMessage,
                _ => null
            };

            deleteEntityListAction.LocalVariables.Add(av);
        }
    }

    /// <summary>
    /// Expects each parameter's Result to be filled already, for example by MapUpdateParameters,
    /// because SetSbeProperties reads only Result.
    /// </summary>
    private async Task UpdateSbe(IBusinessEntity businessEntity, SilverParameters parameters, bool suppressNotification, bool suppressError)
    {
        SetSbeProperties(parameters, businessEntity);

        await controllerService.UpdateSbeAsync(businessEntity, suppressNotification, suppressError);
    }

    /// <summary>
    /// Fills Result on every parameter. Action-type parameters take the Variable of the incoming
    /// variable whose ID equals the parameter's Value; all others get the string from
    /// GetParameterValue.
    /// </summary>
    private void MapUpdateParameters(SilverParameters parameters, IAction action)
    {
        foreach (var updateParameter in parameters.Parameters)
        {
            if (updateParameter.ParameterType == SilverParameterType.Action)
            {
                List<ActionVariable>? retVal = action.GetIncomingVariables();
                ActionVariable av = retVal.FirstOrDefault(x => x.ID == updateParameter.Value);
                updateParameter.Result = av.Variable;
            }
            else
            {
                updateParameter.Result = GetParameterValue(updateParameter, action);
            }
        }
    }

    /// <summary>
    /// Converts each parameter result according to the mapped data type of the entity property with
    /// the same name.
    /// </summary>
    private void SetSbeProperties(SilverParameters parameters, IBusinessEntity businessEntity)
    {
        foreach (var parameter in parameters.Parameters)
        {
            var sbeProp = businessEntity.Property(parameter.Name);
            switch (sbeProp.Mapping.DataType)
            {
                case "boolean":
                    // "1" or "true" in any case gives true; any other text, such as "yes", gives
                    // false.
                    sbeProp.Value = parameter.Result.ToString() == "1" || parameter.Result.ToString()?.ToLower() == "true";
                    break;

                case "int":
                case "float":
                    // Int and float values are evaluated as expressions, so "2+3" is computed by
                    // mathService. If the calculation does not succeed, the property keeps its
                    // previous value.
                    SilverActionResult r = mathService.CalculateExpression(parameter.Result.ToString());
                    if (r.Result == SilverActionResult.SilverActionsResults.Success)
                        sbeProp.Value = r.ResultObject;

                    break;

                default:
                    // Any other data type receives the result object as it is.
                    sbeProp.Value = parameter.Result;
                    break;
            }
        }
    }

    /// <summary>
    /// Loads one entity, either by lookup constraints or by identifier, then loads each requested
    /// sub controller for it. Local variables are built and the post log is written even after a
    /// failure.
    /// </summary>
    private async Task PreRunAction(GetEntityAction getEntityAction)
    {
        SilverBusinessEntity? sbe = null;
        Dictionary<string, SilverBusinessEntityList?> includedSubControllerResults = new();
        string? failedMessage = null;
        try
        {
            if (getEntityAction.TargetType == TargetType.Lookup)
            {
                List<SearchFieldModel> searchFieldModels = new List<SearchFieldModel>();
                // Constraints with an empty PropertyName are skipped. The resolved value is stored
                // back on the constraint's parameter as well.
                foreach (ConstraintEditModel constraint in getEntityAction.WhereConstraints.Constraint.Where(x =>
                             !string.IsNullOrEmpty(x.PropertyName)))
                {
                    constraint.PropertyValueParameter.Result = GetParameterValue(constraint.PropertyValueParameter, getEntityAction);
                    searchFieldModels.Add(new SearchFieldModel()
                    {
                        Operator = constraint.Operator,
                        PropertyName = constraint.PropertyName,
                        Value = constraint.PropertyValueParameter.Result
                    });
                }

                var result =
                    await controllerService.GetSbelAsync(getEntityAction.TargetName, searchFieldModels, startRow: 0,
                        take: 1000);
                // Only the first of at most 1000 matching rows is used.
                sbe = result.FirstOrDefault();
            }
            else if (getEntityAction.TargetType == TargetType.ID)
            {
                // The resolved identifier is kept on TargetIdentifier.Result, which is also what
                // the TargetIdentifier local variable later exposes.
                getEntityAction.TargetIdentifier.Result = GetParameterValue(getEntityAction.TargetIdentifier,
                    getEntityAction);
                sbe = await controllerService.GetSbeAsync(getEntityAction.TargetName,
                    getEntityAction.TargetIdentifier.Result.ToString());
            }

            // Controller errors take precedence over the not-found case.
            if (controllerService.Errors.Count > 0)
            {
                failedMessage = controllerService.Errors.FirstOrDefault()!.Message;
                SetActionFailure(getEntityAction, failedMessage);
            }
            else
            {
                if (sbe == null)
                {
                    // Not found sets only FailedMessage and leaves SuccessStatus as it was;
                    // ResultFound still ends up false.
                    failedMessage = "Entity Not found!";
                }
                else {
                    foreach (var includedSubController in getEntityAction.IncludedSubControllers)
                    {
                        // Each result is stored under the sub controller's key and fetched with
                        // the entity's Data.
                        includedSubControllerResults[includedSubController.Key] = await controllerService.GetSubController(getEntityAction.TargetName, sbe.Data,
                            includedSubController.Value);
                    }
                }
            }
        }
        catch (OutgoingAuthorizationProblemException)
        {
            throw;
        }
        catch (Exception e)
        {
            SetActionFailure(getEntityAction, e.Message);
        }

        // True only when the action succeeded, an entity came back and it is not flagged NotFound.
        getEntityAction.ResultFoundStatus = getEntityAction.SuccessStatus && sbe != null && !sbe.NotFound;
        foreach (ActionVariableMeta localVariablesMeta in getEntityAction.GetLocalVariables())
        {
            var av = new ActionVariable(getEntityAction, localVariablesMeta, "Local");
            av.Variable = localVariablesMeta.LocalName switch
            {
                "ActionName" => getEntityAction.Name,
                "ActionDescription" => getEntityAction.Description,
                "TargetName" => getEntityAction.TargetName,

                "TargetIdentifier" => getEntityAction.TargetIdentifier.Result,
                "ResultFound" => getEntityAction.ResultFoundStatus,
                "FailedMessage" => failedMessage,

                "LocalBusinessEntity" => sbe?.Data,
                "Success" => getEntityAction.SuccessStatus,
                "Error" => getEntityAction.ErrorMessage,
                _ => localVariablesMeta.LocalName?.StartsWith("SubController:") == true ? includedSubControllerResults.GetValueOrDefault(localVariablesMeta.Name) : null
            };

            getEntityAction.LocalVariables.Add(av);
        }
        // Runs after the local variables are built, so it logs even failed runs.
        await LogDebug(getEntityAction, ActionLogPoint.Post);
    }

    private async Task PreRunAction(UpdateEntityAction updateEntity)
    {
        SilverBusinessEntity sbe = null;
        var targetIdentifier = "";

        try
        {
            // An empty identifier skips the fetch, so sbe stays null and LocalBusinessEntity is
            // null.
            targetIdentifier = GetParameterValue(updateEntity.TargetIdentifier, updateEntity);
            if (!string.IsNullOrEmpty(targetIdentifier))
            {
                sbe = await controllerService.GetSbeAsync(updateEntity.TargetName, targetIdentifier);
            }

            updateEntity.TargetIdentifier.Result = targetIdentifier;

            string sbeSourceName = $"{updateEntity.Name}:{updateEntity.TargetName}";
            // The variable is built only to read its SourceActionID into TargetId.
            var sbeAv = new ActionVariable(updateEntity, sbeSourceName, sbe?.Data, ActionVariableTypes.Entity);
            updateEntity.TargetId = sbeAv.SourceActionID;
        }
        catch (OutgoingAuthorizationProblemException)
        {
            throw;
        }
        catch (Exception e)
        {
            updateEntity.SuccessStatus = false;
            // Unlike GetEntity, the status fields are set directly rather than through
            // SetActionFailure.
            updateEntity.ErrorMessage = e.Message;
        }

        foreach (ActionVariableMeta localVariablesMeta in updateEntity.GetLocalVariables())
        {
            var av = new ActionVariable(updateEntity, localVariablesMeta, "Local");
            av.Variable = localVariablesMeta.LocalName switch
            {
                "ActionName" => updateEntity.Name,
                "ActionDescription" => updateEntity.Description,
                "TargetName" => updateEntity.TargetName,
                "TargetIdentifier" => targetIdentifier,

                "LocalBusinessEntity" => sbe?.Data,
                "Success" => updateEntity.SuccessStatus,
                "Error" => updateEntity.ErrorMessage,
                _ => null
            };

            updateEntity.LocalVariables.Add(av);
        }
        // Logged after the local variables, including after a failure.
        await LogDebug(updateEntity, ActionLogPoint.Post);
    }

    /// <summary>
    /// Returns a non-negative integer or throws. With no parameter, the fallback is formatted
    /// invariantly and parsed again, so it passes the same checks. For example, Take resolving to
    /// "0" with allowZero false throws "Take must resolve to an integer greater than zero."
    /// </summary>
    private int ResolvePaginationValue(
        SilverParameter? parameter,
        int fallbackValue,
        IAction action,
        string propertyName,
        bool allowZero)
    {
        var resolved = parameter == null
            ? fallbackValue.ToString(CultureInfo.InvariantCulture)
            : GetParameterValue(parameter, action);

        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 25 " parses
        // to 25 while "2.5" fails.
        if (!int.TryParse(resolved, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericValue))
        {
            throw new InvalidOperationException($"{propertyName} must resolve to a valid integer.");
        }

        if (numericValue < 0 || (!allowZero && numericValue == 0))
        {
            var expectedValue = allowZero ? "zero or greater" : "greater than zero";
            throw new InvalidOperationException($"{propertyName} must resolve to an integer {expectedValue}.");
        }

        if (parameter != null)
        {
            // Writes the parsed int back onto the parameter, so later readers of Result see a
            // number rather than the resolved string.
            parameter.Result = numericValue;
        }

        return numericValue;
    }

    private string GetParameterValue(SilverParameter parameter, IAction action, IBusinessEntity? be = null)
    {
        // A null parameter gives an empty string. Static, Constant and Globals are evaluated
        // without context; DynamicVariable, ActionParameter and Local against the action;
        // Expression against the optional entity. Any other type throws NotImplementedException.
        return parameter == null
            ? ""
            : parameter.ParameterType switch
        {
            SilverParameterType.Static or SilverParameterType.Constant or SilverParameterType.Globals => valueEvaluatorService.GetParameterValue(parameter),
            SilverParameterType.DynamicVariable or SilverParameterType.ActionParameter or SilverParameterType.Local => valueEvaluatorService.GetParameterValue(parameter, action),
            SilverParameterType.Expression => valueEvaluatorService.GetParameterValue(parameter, be),
            _ => throw new NotImplementedException("these types are not implemented yet!")
        };
    }

    private IAction? GetActionById(string actionId)
    {
        // The search starts from StartingAction, not from the action passed in.
        var foundAction = (StartingAction as IAction).GetActionById(actionId);

        return foundAction;
    }

    /// <summary>
    /// Adds a mapped variable only when no variable with the same Name is already present, so
    /// values set by a PreRunAction overload are kept. A post log is written after each addition.
    /// </summary>
    private async Task MapLocalVariables(IAction action)
    {
        await LogDebug(action, ActionLogPoint.Pre);
        foreach (ActionVariableMeta ipm in action.GetLocalVariables())
        {
            var actionVariable = GetMappedVariable(action, ipm, "Local");
            if (!action.LocalVariables.Any(x => x.Name == actionVariable.Name))
            {
                action.LocalVariables.Add(actionVariable);
                await LogDebug(action, ActionLogPoint.Post);
            }
        }
    }

    private ActionVariable GetMappedVariable(IAction action, ActionVariableMeta ipm, string prefix,
        KeyValuePair<string, byte[]> file)
    {
        // Names that match no case below leave Variable as the constructor set it.
        ActionVariable av = new ActionVariable(action, ipm, prefix);

        switch (ipm.Variable)
        {
            
            case "Name":
                av.Variable = action.Name;
                break;
            case "Description":
                av.Variable = action.Description;
                break;
            
            //File Action Variables
            case "File":
                av.Variable = file;
                break;
            
            case "Data":
                av.Variable = file.Value;
                break;

            case "DataType":
                // The format is worked out from the file's bytes, not from its name.
                av.Variable = SilverFileService.GetFileFormat(file.Value);
                break;

            case "FileName":
                // For "report.final.csv" this gives "report.final", while FileExtension gives
                // ".csv" with the dot and FileFullName gives the whole key.
                av.Variable = Path.GetFileNameWithoutExtension(file.Key);
                break;

            case "FileExtension":
                av.Variable = Path.GetExtension(file.Key);
                break;

            case "FileFullName":
                av.Variable = file.Key;
                break;
        }

        return av;
    }
    private ActionVariable GetMappedVariable(IAction action, ActionVariableMeta ipm, string prefix,
        IBusinessEntity? businessEntity = null)
    {
        ActionVariable av = new ActionVariable(action, ipm, prefix);

        // Takes the list from the source action's variable of list type; if that variable is not a
        // SilverBusinessEntityList, the cast yields null.
        if (ipm.Variable == "BusinessEntityList")
        {
            var avSbel = GetAvailableSourceBySourceActionID(action, ipm.SourceActionId, ActionVariableTypes.BusinessEntityList);
            if (avSbel != null)
            {
                av.Variable = avSbel.Variable as SilverBusinessEntityList;
            }
            av.BusinessEntityValue = ipm.BusinessEntityValue;
        }

        if (ipm.Variable == "BusinessEntityVariable")
        {
            // An entity passed in by the caller takes precedence over one found through the source
            // action.
            if (businessEntity == null)
            {
                // Each action can have local parameters, (GetEntity) that are pushed to the next action
                var avSbe = GetAvailableSourceBySourceActionID(action, ipm.SourceActionId, ActionVariableTypes.Entity);
                if (avSbe != null)
                {
                    businessEntity = avSbe.Variable as IBusinessEntity;
                }
            }

            if (businessEntity != null)
            {
                av.Variable = ValueEvaluatorService.ParseBusinessEntityVariable(businessEntity, ipm.BusinessEntityValue);
                // When the resolved value is a single property, BusinessEntityValue is set to the
                // meta's SourceAction.
                if (av.Variable is BusinessEntityProperty)
                {
                    av.BusinessEntityValue = ipm.SourceAction;
                }
            }
        }
        else
        {
            if (ipm.Variable == "Name")
            { 
                av.Variable = action.Name;
            }
            else if (ipm.Variable == "Description")
            {
                av.Variable = action.Description;
            }
            else
            {
                // Searches in order: by ParameterId in all variables, then in incoming variables;
                // then by Name in local variables, then by the "Local:"-prefixed name, then in
                // incoming variables, then in cascaded variables; last, by LocalName in local
                // variables. The first hit wins, and no hit leaves Variable unset.
                ActionVariable? iav = null;
                if (ipm.ParameterId != null)
                {
                    iav = action.GetAllVariables().FirstOrDefault(x => x.ParameterID == ipm.ParameterId);
                    if (iav == null)
                    {
                        iav = action.GetIncomingVariables().FirstOrDefault(x => x.ParameterID == ipm.ParameterId);
                    }
                }

                if (iav == null)
                {
                    iav = action.LocalVariables.FirstOrDefault(x => x.Name == ipm.Name);
                    // For example, a Name of "Count" can also match a local variable named
                    // "Local:Count".
                    if (iav == null && !ipm.Name.StartsWith("Local:"))
                    {
                        iav = action.LocalVariables.FirstOrDefault(x => x.Name == "Local:" + ipm.Name);
                    }
                    if (iav == null)
                    {
                        iav = action.IncomingVariable.FirstOrDefault(x => x.Name == ipm.Name);
                    }
                    if (iav == null)
                    {
                        iav = action.IncomingCascadedVariables.FirstOrDefault(x => x.Name == ipm.Name);
                    }
                    if (iav == null)
                    {
                        iav = action.LocalVariables.FirstOrDefault(x => x.LocalName == ipm.LocalName);
                    }
                }

                if (iav != null) av.Variable = iav.Variable;
            }
        }

        return av;
    }
}
