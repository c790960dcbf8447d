/*
 * Evaluates configured method calls to set per-property flags (search field, read-only, hidden,
 * always-show-header), source and default values, menu visibility and create, retrieve, update and
 * delete permissions. Each call clones the configured MethodCallerAction, optionally adds a
 * context value as a "Local:" variable, resolves the method's inputs through MethodInputResolver,
 * runs it with IActionService and then picks a return value of the requested type. Most failures
 * raise a notification through userService and yield default(T), so a bool check falls back to
 * false; an unknown method id throws instead. Dynamic identifiers and default values are evaluated
 * as computed parameter expressions, with numeric data types passed through mathService.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.Core;
using Silver.Extensions;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.EditModel;
using Silver.Models.SilverModels;
using Silver.Models.SilverMenus;
using Silver.BusinessEntities;

namespace Silver.Services;

/// <summary>
/// The only fields are injected services; each evaluation builds its own context wrapper and method
/// clone.
/// </summary>
public class MethodEvaluator : IMethodEvaluator
{
    private readonly IUserService userService;
    /// <summary>
    /// Used here only to clone a MethodCallerAction before it is run.
    /// </summary>
    private readonly JsonSerializerSettings jsonSerializerSettings;
    private readonly IValueEvaluatorService valueEvaluatorService;
    /// <summary>
    /// IActionService is resolved from this provider on every ValidateMethodAction call rather than
    /// being injected.
    /// </summary>
    private readonly IServiceProvider serviceProvider;
    private readonly ISolutionService solutionService;
    private readonly IMathService mathService;

    public MethodEvaluator(IUserService userService, JsonSerializerSettings jsonSerializerSettings, IValueEvaluatorService valueEvaluatorService, IServiceProvider serviceProvider, ISolutionService solutionService, IMathService mathService )
    {
        this.userService = userService;
        this.jsonSerializerSettings = jsonSerializerSettings;
        this.valueEvaluatorService = valueEvaluatorService;
        this.serviceProvider = serviceProvider;
        this.solutionService = solutionService;
        this.mathService = mathService;
    }

    /// <summary>
    /// Per property, runs the search field, read-only, hidden and header checks in that order; each
    /// check only overwrites its flag when the mapping enables an active method.
    /// </summary>
    public async Task ValidateAll(SilverBusinessController silverBC, IBusinessEntity businessEntity)
    {
        foreach (var property in businessEntity.Properties)
        {
            await ValidateeSearchField(businessEntity, property);
            await ValidateReadOnly(businessEntity, property);
            await ValidateHideFromUi(businessEntity, property);
            await ValidateAlwaysShowHeader(businessEntity, property);
        }
    }

    /// <summary>
    /// Runs just the search field check for every property of the entity.
    /// </summary>
    public async Task ValidatePropertiesSearchField(IBusinessEntity businessEntity)
    {
        foreach (var property in businessEntity.Properties)
        {
            await ValidateeSearchField(businessEntity, property);
        }
    }

    public async Task ValidatePropertiesReadOnly(IBusinessEntity businessEntity)
    {
        foreach (var property in businessEntity.Properties)
        {
            await ValidateReadOnly(businessEntity, property);
        }
    }

    public async Task ValidatePropertiesHideFromUi(IBusinessEntity businessEntity)
    {
        foreach (var property in businessEntity.Properties)
        {
            await ValidateHideFromUi(businessEntity, property);
        }
    }

    /// <summary>
    /// All three conditions are needed: the property must be mapped as a search field and have an
    /// active method; otherwise SearchField is left as it is.
    /// </summary>
    public async Task ValidateeSearchField(IBusinessEntity businessEntity, BusinessEntityProperty property)
    {
        if (property.Mapping.Search.SearchField && property.Mapping.Search.SearchFieldMethod != null && property.Mapping.Search.SearchFieldMethod.IsActive)
        {
            // A missing, mistyped or failed result comes back as false, which turns the search
            // field off.
            property.SearchField = await RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(businessEntity), property.Mapping.Search.SearchFieldMethod, "SearchField");
        }
    }

    public async Task ValidateReadOnly(IBusinessEntity businessEntity, BusinessEntityProperty property)
    {
        // A read-only base input control wins outright and sets ReadOnly to true without running
        // any method.
        if (property.Base.Mapping.InputControl.ReadOnly)
        {
            property.ReadOnly = true;
        }
        else if (property.Mapping.Input.ReadOnly && property.Mapping.Input.ReadOnlyMethod != null && property.Mapping.Input.ReadOnlyMethod.IsActive)
        {
            // Only reached when the base control is not read-only; a failed evaluation yields
            // false and makes the property editable.
            property.ReadOnly = await RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(businessEntity), property.Mapping.Input.ReadOnlyMethod, "ReadOnly");
        }
    }

    public async Task ValidateHideFromUi(IBusinessEntity businessEntity, BusinessEntityProperty property)
    {
        // Same pattern as the other flags: without an active method, HideFromUI keeps its current
        // value, and a failed evaluation yields false.
        if (property.Mapping.HideFromUI && property.Mapping.HideFromUIMethod != null && property.Mapping.HideFromUIMethod.IsActive)
        {
            property.HideFromUI = await this.RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(businessEntity), property.Mapping.HideFromUIMethod, "HideFromUI");
        }
    }

    public async Task ValidatePropertiesAlwaysShowHeader(SilverBusinessController silverBC, IBusinessEntity businessEntity)
    {
        foreach (var property in businessEntity.Properties)
        {
            await ValidateAlwaysShowHeader(businessEntity, property);
        }
    }

    /// <summary>
    /// Changes AlwaysShowHeader only when the label mapping enables it and an active method is set.
    /// </summary>
    public async Task ValidateAlwaysShowHeader(IBusinessEntity businessEntity, BusinessEntityProperty property)
    {
        if (property.Mapping.Label.AlwaysShowHeader && property.Mapping.Label.AlwaysShowHeaderMethod != null && property.Mapping.Label.AlwaysShowHeaderMethod.IsActive)
        {
            property.AlwaysShowHeader = await this.RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(businessEntity), property.Mapping.Label.AlwaysShowHeaderMethod, "AlwaysShowHeader");
        }
    }

    /// <summary>
    /// An active visibility method decides; it runs without a context, so the method sees no entity
    /// variable.
    /// </summary>
    public async Task<bool> ValidateVisible(SilverMenuItem smi)
    {
        if (smi.VisibilityMethodAction != null && smi.VisibilityMethodAction.IsActive)
        {
            return await RunMethodCaller<bool>(smi.VisibilityMethodAction, "Name");
        }
        // Without a method, the string must equal "true" exactly; null, "True" or "1" all hide the
        // menu item.
        return smi.Visibility == "true";
    }

    public async Task<bool> ValidateVisible(SilverDynamicMenu sdm)
    {
        if (sdm.VisibilityMethodAction != null && sdm.VisibilityMethodAction.IsActive)
        {
            return await RunMethodCaller<bool>(sdm.VisibilityMethodAction, "Name");
        }
        // Unlike menu items, a dynamic menu with no visibility value at all counts as visible.
        return sdm.Visibility == "true" || sdm.Visibility == null;
    }

/// <summary>
/// Returns default(T) whenever the method is null or inactive, or no suitable value comes back. T
/// picks the expected ActionVariableTypes, or with T as ReturnAction the whole result is returned.
/// </summary>
public async Task<T?> RunMethodCaller<T>(IMethodEvaluationContext wrapper, MethodCallerAction? method, string propertyName)
{
    if (method is not null && method.IsActive)
    {
        // Computed before running so the returned variables can be filtered by this type
        // afterwards.
        ActionVariableTypes variableType = GetVariableType<T>();
        MethodCallerAction clonedMethod =
            method.Clone(jsonSerializerSettings);

        // The clone, not the configured method, is what ValidateMethodAction receives and appends
        // the context variable to.
        ReturnAction result =
            await ValidateMethodAction(
                clonedMethod,
                wrapper
            );

        if (result is not null)
        {
            // With T as ReturnAction, every return result is copied into LocalVariables under a
            // "Local:" prefix, so a result named Total also appears as "Local:Total".
            if (typeof(T) == typeof(ReturnAction))
            {
                // An empty result list only raises a notification here; the empty result is still
                // returned below.
                if (result.ReturnResults is null || result.ReturnResults.Count == 0)
                    userService.SetFailedNotification($"method of type {propertyName} does not have a returning result.");

                foreach (ActionVariable returnResult in result.ReturnResults)
                {
                    result.LocalVariables.Add(new ActionVariable
                    {
                        Name = $"Local:{returnResult.Name}",
                        Type = returnResult.Type,
                        Variable = returnResult.Variable,
                        ParameterID = returnResult.ParameterID,
                        TypeString = returnResult.TypeString,
                        SourceActionID = returnResult.SourceActionID,
                        SourceAction = returnResult.SourceAction,
                        ID = returnResult.ID,
                        BusinessEntityValue = returnResult.BusinessEntityValue,
                        FileType = returnResult.FileType
                    });
                }

                // The cast goes through object because the compiler cannot convert ReturnAction to
                // an unconstrained T directly.
                return (T?)(object?)result;
            }

            // For a typed T, no return results means a notification and a default(T) return.
            if (result.ReturnResults is null || result.ReturnResults.Count == 0)
            {
                userService.SetFailedNotification($"method of type {propertyName} does not have a returning result.");
            }
            else if (TryGetTypedReturnValue(result, clonedMethod, variableType, propertyName, out T? returnValue))
            {
                return returnValue;
            }
        }
    }

    // Reached for a null or inactive method, a null result or a failed extraction: false for bool,
    // 0 for numbers, null for object.
    return default;
}

/// <summary>
/// Keeps only the return results whose Type matches variableType. One match is returned if its
/// value is a T; none fails; several are narrowed by the caller's ReturnParameters marked
/// MainValue. Every failure raises a notification and returns false with returnValue left at
/// default.
/// </summary>
private bool TryGetTypedReturnValue<T>(ReturnAction result, MethodCallerAction methodCaller, ActionVariableTypes variableType,
    string callerName, out T? returnValue)
{
    returnValue = default;
    var typedResults = result.ReturnResults.Where(returnResult => returnResult.Type == variableType).ToList();
    if (typedResults.Count == 1)
    {
        // The pattern check needs the exact runtime type: a boxed int in a Nr result does not
        // match when T is double.
        if (typedResults[0].Variable is T value)
        {
            returnValue = value;
            return true;
        }

        userService.SetFailedNotification($"method of type {callerName} returned an invalid {variableType} value.");
        return false;
    }

    if (typedResults.Count == 0)
    {
        userService.SetFailedNotification($"method of type {callerName} does not have a {variableType} return value.");
        return false;
    }

    // With several typed results, exactly one return parameter must be marked MainValue and share
    // the type: for Bool results IsOpen and IsLocked where only IsLocked is marked, IsLocked is
    // used; zero or two marks fail.
    var selectedParameters = methodCaller.ReturnParameters.Where(parameter => parameter.MainValue).ToList();
    if (selectedParameters.Count != 1 || selectedParameters[0].Type != variableType)
    {
        userService.SetFailedNotification($"method of type {callerName} must select exactly one {variableType} return value.");
        return false;
    }

    ActionVariableMeta selectedParameter = selectedParameters[0];
    // The marked parameter is matched to a result by name; no match leaves selectedResult null,
    // which the check below treats as a failure.
    ActionVariable? selectedResult = typedResults.FirstOrDefault(returnResult => returnResult.Name == selectedParameter.Name);
    if (selectedResult?.Variable is not T selectedValue)
    {
        userService.SetFailedNotification($"method of type {callerName} has an invalid selected {variableType} return value.");
        return false;
    }

    returnValue = selectedValue;
    return true;
}

/// <summary>
/// Maps T by TypeCode: int, float, double and decimal give Nr, DateTime gives Date, bool gives
/// Bool, and everything else, including object, ReturnAction, long and string, gives Other.
/// Nullable value types such as bool? report TypeCode.Object and so map to Other.
/// </summary>
private ActionVariableTypes GetVariableType<T>()
{
    return Type.GetTypeCode(typeof(T)) switch
    {
        TypeCode.Int32 or TypeCode.Single or TypeCode.Double or TypeCode.Decimal => ActionVariableTypes.Nr,
        TypeCode.DateTime => ActionVariableTypes.Date,
        TypeCode.Boolean => ActionVariableTypes.Bool,
        _ => ActionVariableTypes.Other
    };
}

    /// <summary>
    /// Picks T from a runtime type: Nr is read as double, Date as DateTime, Bool as bool and Other
    /// as object; any other enum value throws. On failure the boxed default comes back, such as
    /// 0.0, false or DateTime.MinValue, so only Other yields null.
    /// </summary>
    public async Task<object?> RunMethodCaller(IMethodEvaluationContext wrapper, MethodCallerAction method, string propertyName, ActionVariableTypes returnType)
    {
        return returnType switch
        {
            ActionVariableTypes.Nr => await RunMethodCaller<double>(wrapper, method, propertyName),
            ActionVariableTypes.Date => await RunMethodCaller<DateTime>(wrapper, method, propertyName),
            ActionVariableTypes.Bool => await RunMethodCaller<bool>(wrapper, method, propertyName),
            ActionVariableTypes.Other => await RunMethodCaller<object>(wrapper, method, propertyName),
            _ => throw new ArgumentOutOfRangeException(nameof(returnType), returnType,
                "This return type is not supported for property default values.")
        };
    }

/// <summary>
/// Same flow as the context overload, but no Local: context variable is added, so inputs can only
/// come from configured parameters or defaults.
/// </summary>
public async Task<T?> RunMethodCaller<T>(MethodCallerAction? method, string callerName)
{
    if (method is not null && method.IsActive)
    {
        ActionVariableTypes variableType = GetVariableType<T>();
        MethodCallerAction clonedMethod =
            method.Clone(jsonSerializerSettings);

        ReturnAction result =
            await ValidateMethodAction(
                clonedMethod
            );

        if (result is not null)
        {
            // Same ReturnAction handling as the context overload: each return result is copied
            // into LocalVariables with a "Local:" prefix.
            if (typeof(T) == typeof(ReturnAction))
            {
                if (result.ReturnResults is null || result.ReturnResults.Count == 0)
                    userService.SetFailedNotification($"method of type {callerName} does not have a returning result.");


                foreach (var returnResult in result.ReturnResults)
                {
                    result.LocalVariables.Add(new ActionVariable
                    {
                        Name = $"Local:{returnResult.Name}",
                        Type = returnResult.Type,
                        Variable = returnResult.Variable,
                        ParameterID = returnResult.ParameterID,
                        TypeString = returnResult.TypeString,
                        SourceActionID = returnResult.SourceActionID,
                        SourceAction = returnResult.SourceAction,
                        ID = returnResult.ID,
                        BusinessEntityValue = returnResult.BusinessEntityValue,
                        FileType = returnResult.FileType
                    });
                }

                // The whole result is returned even when a notification was raised for empty
                // return results.
                return (T?)(object?)result;
            }

            // Typed results go through TryGetTypedReturnValue; a missing result list only notifies
            // and falls through to default.
            if (result.ReturnResults is null || result.ReturnResults.Count == 0)
            {
                userService.SetFailedNotification($"method of type {callerName} does not have a returning result.");
            }
            else if (TryGetTypedReturnValue(result, clonedMethod, variableType, callerName, out T? returnValue))
            {
                return returnValue;
            }
        }
    }

    return default;
}

    /// <summary>
    /// Adds the optional context as a "Local:" variable, looks the method up by MethodId in the
    /// current solution, resolves its inputs and runs it. Throws InvalidOperationException when the
    /// method does not exist, so callers get an exception rather than a default value.
    /// </summary>
    public async Task<ReturnAction> ValidateMethodAction(MethodCallerAction methodCaller, IMethodEvaluationContext? wrapper = null)
    {
        if (wrapper is not null)
        {
            // The variable name follows ConfigurationName, such as "Local:Order" for an entity or
            // "Local:OrderList" for a list; methodCaller itself is changed, which is why the
            // RunMethodCaller overloads pass a clone.
            methodCaller.LocalVariables.Add(new ActionVariable(methodCaller, $"Local:{wrapper.ConfigurationName}", wrapper.GetValue(), wrapper.VariableType));
        }

        IActionService actionService = serviceProvider.GetRequiredService<IActionService>();
        SilverSolution solution = solutionService.GetCurrentSolution();
        MethodAction method =
            actionService.GetMethodAction(solution, methodCaller.MethodId)
            ?? throw new InvalidOperationException($"Method '{methodCaller.MethodId}' was not found.");

        // The first callback supplies a value for an input, the second evaluates
        // input.DefaultValue against methodCaller; which inputs reach each callback, and when, is
        // decided by MethodInputResolver.
        List<ActionVariable> requiredVariables = MethodInputResolver.Resolve(
            method,
            methodCaller,
            input =>
            {
                // Precedence is context value, then an evaluated configured parameter, then
                // Omitted. The match is by type only, so any input of the context's variable type
                // receives the context value even if a parameter is configured.
                if (wrapper is not null && input.Type == wrapper.VariableType)
                {
                    return MethodInputResolution.Provided(wrapper.GetValue());
                }

                if (input.Parameter?.Value is not null)
                {
                    return MethodInputResolution.Provided(
                        valueEvaluatorService.GetParameterValue(input.Parameter, methodCaller));
                }

                return MethodInputResolution.Omitted;
            },
            input => MethodInputResolution.Provided(
                valueEvaluatorService.GetParameterValue(input.DefaultValue, methodCaller)),
            mathService);

        // Runs by MethodId against the same solution instance used for the lookup above.
        return
                await actionService.RunMethodAction(
                    solution,
                    methodCaller.MethodId,
                    requiredVariables
                );
    }

    /// <summary>
    /// A "dynamic" identifier is evaluated as a computed expression against a throwaway BaseAction
    /// that holds the entity as "Local:" plus its configuration name. Otherwise an active
    /// IdentifierMethod, if any, supplies the value.
    /// </summary>
    public async Task ValidatePropertySourceIdentifier(IBusinessEntity businessEntity, BusinessEntityProperty property)
    {
        if (property.Mapping.Source.IdentifierType == "dynamic")
        {
            Silver.Models.Actions.IAction action = new Silver.Models.Actions.BaseAction();
            Silver.Models.Actions.ActionVariable entityVariable = new Silver.Models.Actions.ActionVariable(action, "Local:" + businessEntity.Configuration.Name, businessEntity, Models.Actions.ActionVariableTypes.ThisEntity);
            action.LocalVariables.Add(entityVariable);
            SilverParameter parameter = new SilverParameter() { Value = property.Mapping.Source.DynamicIdentifier, ParameterType = Models.SilverModels.SilverParameterType.Computed };
            string value = valueEvaluatorService.GetParameterValue(parameter, action);

            // Only float and int data types go through the math service; other types keep the
            // evaluated string.
            if (property.Mapping.DataType == "float" || property.Mapping.DataType == "int")
            {
                // If the calculation returns null or does not succeed, property.Value is left
                // unchanged.
                SilverActionResult? calculatedValue = mathService.CalculateExpression(value);

                if (calculatedValue != null && calculatedValue.Result == SilverActionResult.SilverActionsResults.Success)
                {
                    if (property.Mapping.Input.IsCurrency)
                    {
                        double doubleNr = Convert.ToDouble(calculatedValue.ResultObject);
                        // Currency values are rounded to two decimals away from zero, so 2.125
                        // becomes 2.13.
                        property.Value = Math.Round(doubleNr, 2, MidpointRounding.AwayFromZero);

                    }
                    else
                    {
                        // Non-currency numbers are stored as mathService returned them, without
                        // conversion to the property's data type.
                        property.Value = calculatedValue.ResultObject;
                    }
                }
            }
            else
            {
                property.Value = value;
            }


        }
        else if (property.Mapping.Source.IdentifierMethod != null && property.Mapping.Source.IdentifierMethod.IsActive)
        {
            // The result is read as object, so any failure overwrites Value with null.
            property.Value = await RunMethodCaller<object>(new BusinessEntityMethodEvaluatorContext(businessEntity), property.Mapping.Source.IdentifierMethod, "IdentifierMethod");
        }

    }

    /// <summary>
    /// Sets a property's default value. A "dynamic" default is evaluated like a dynamic identifier
    /// but converted to double or int by data type; otherwise an active DefaultValueMethod supplies
    /// a value typed by the data type.
    /// </summary>
    public async Task ValidatePropertyOnDefaultIdentifier(IBusinessEntity businessEntity, BusinessEntityProperty property)
    {
        if (property.Mapping.Source.DefaultValueType == "dynamic")
        {
            Silver.Models.Actions.IAction action = new Silver.Models.Actions.BaseAction();
            Silver.Models.Actions.ActionVariable entityVariable = new Silver.Models.Actions.ActionVariable(action, "Local:" + businessEntity.Configuration.Name, businessEntity,
                Silver.Models.Actions.ActionVariableTypes.ThisEntity);

            action.LocalVariables.Add(entityVariable);
            SilverParameter parameter = new SilverParameter() {
                Value = property.Mapping.Source.DefaultValue, ParameterType = Silver.Models.SilverModels.SilverParameterType.Computed };
            string value = valueEvaluatorService.GetParameterValue(parameter, action);

            if (property.Mapping.DataType == "float" || property.Mapping.DataType == "int")
            {
                SilverActionResult? calculatedValue = mathService.CalculateExpression(value);

                if (calculatedValue != null && calculatedValue.Result == SilverActionResult.SilverActionsResults.Success)
                {
                    if (property.Mapping.DataType == "float")
                    {
                        property.Value = Convert.ToDouble(calculatedValue.ResultObject);
                    }
                    else
                    {
                        // If ResultObject is a double, Convert.ToInt32 rounds half to even, so 2.5
                        // becomes 2 and 3.5 becomes 4.
                        property.Value = Convert.ToInt32(calculatedValue.ResultObject);
                    }
                }
            }
            else
            {
                property.Value = value;
            }


        }
        else if (property.Mapping.Source.DefaultValueMethod != null && property.Mapping.Source.DefaultValueMethod.IsActive)
        {
            // Data type strings map to return types; for example "datetime" reads a DateTime,
            // while unlisted types such as "string" read any object.
            ActionVariableTypes returnType = property.Mapping.DataType switch
            {
                "int" or "float" => ActionVariableTypes.Nr,
                "date" or "time" or "datetime" => ActionVariableTypes.Date,
                "boolean" =>ActionVariableTypes.Bool,
                _ => ActionVariableTypes.Other
            };

            // On failure the boxed default is stored, such as 0.0 or false, rather than null,
            // except for Other.
            property.Value = await RunMethodCaller(new BusinessEntityMethodEvaluatorContext(businessEntity), property.Mapping.Source.DefaultValueMethod, "DefaultValueMethod", returnType);
        }
    }


    /// <summary>
    /// New entities get defaults for every property with a Source; existing ones only where
    /// DefaultOnLoad is set.
    /// </summary>
    public async Task ValidateDefaultValue(IBusinessEntity businessEntity, bool isNewSbe)
    {
        if (isNewSbe)
        {
            foreach (var property in businessEntity.Properties.Where(x => x.Mapping.Source != null))
            {
                await ValidatePropertyOnDefaultIdentifier(businessEntity, property);
            }
        }
        else
        {
            foreach (var property in businessEntity.Properties.Where(x => x.Mapping.Source != null && x.Mapping.Source.DefaultOnLoad))
            {
                await ValidatePropertyOnDefaultIdentifier(businessEntity, property);
            }
        }

    }

    /// <summary>
    /// Update uses the OnUpdate flag, AddNew, Retrieve and Delete all use OnAddNew, and None or any
    /// other mode changes nothing.
    /// </summary>
    public async Task ValidateBusinessEntitySourceIdentifier(IBusinessEntity businessEntity, EditModes editModes)
    {
        switch (editModes)
        {
            case EditModes.Update:
                    foreach (var property in businessEntity.Properties.Where(x => x.Mapping.Source != null && x.Mapping.Source.OnUpdate))
                    {
                        await ValidatePropertySourceIdentifier(businessEntity, property);
                    }
                    break;
            case EditModes.AddNew:
            case EditModes.Retrieve:
            case EditModes.Delete:
                    //run for every property that has a Dynamic Identifier or IdentifierMethod
                    foreach (var property in businessEntity.Properties.Where(x => x.Mapping.Source != null && x.Mapping.Source.OnAddNew))
                    {
                        await ValidatePropertySourceIdentifier(businessEntity, property);
                    }
                    break;
            case EditModes.None:
                break;
            default:
                break;
        }
       
    }

    /// <summary>
    /// When the delete setting is exactly "Method", DeleteMethod decides, and a null, inactive or
    /// failed method denies with false; otherwise the entity's own DeletePermission answers.
    /// </summary>
    public async Task<bool> EvaluateDelete(SilverBusinessController silverBC, IBusinessEntity be)
    {
        if (be.Configuration.Security.Delete == "Method")
        {
            return await RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(be), be.Configuration.Security.DeleteMethod, "Name");
        }

        return be.DeletePermission();
        
    }

    /// <summary>
    /// Same rule for retrieve: "Method" runs RetrieveMethod with the entity as context, and a
    /// failed result denies.
    /// </summary>
    public async Task<bool> EvaluateRetrieve(SilverBusinessController silverBC, IBusinessEntity be)
    {
        if (be.Configuration.Security.Retrieve == "Method")
        {
            return await RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(be), be.Configuration.Security.RetrieveMethod, "Name");
        }

        return be.RetrievePermission();
    }

    /// <summary>
    /// Same rule for update, using UpdateMethod or else UpdatePermission.
    /// </summary>
    public async Task<bool> EvaluateUpdate(SilverBusinessController silverBC, IBusinessEntity be)
    {
        if (be.Configuration.Security.Update == "Method")
        {
            return await RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(be), be.Configuration.Security.UpdateMethod, "Name");
        }

        return be.UpdatePermission();
    }

    /// <summary>
    /// Same rule for create, using CreateMethod or else CreatePermission.
    /// </summary>
    public async Task<bool> EvaluateCreate(SilverBusinessController silverBC, IBusinessEntity be)
    {
        if (be.Configuration.Security.Create == "Method")
        {
            return await RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(be), be.Configuration.Security.CreateMethod, "Name");
        }

        return be.CreatePermission();
    }
}
