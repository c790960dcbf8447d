using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Models.Actions;
using Silver.Models.SilverMenus;

namespace Silver.Services;

// Defines methods for evaluating business entities and performing actions on them.
public interface IMethodEvaluator
{
    /// <summary>
    /// Evaluates the creation of a business entity using the provided silverBC.
    /// </summary>
    /// <param name="silverBC">The silver business controller used for evaluation.</param>
    /// <param name="be">The business entity to evaluate.</param>
    /// <returns>A boolean value indicating whether the business entity creation is successful.</returns>
    Task<bool> EvaluateCreate(SilverBusinessController silverBC, IBusinessEntity be);

    /// <summary>
    /// Evaluates the deletion of a business entity using the provided silverBC.
    /// </summary>
    /// <param name="silverBC">The silver business controller used for evaluation.</param>
    /// <param name="data">The business entity to evaluate.</param>
    /// <returns>A boolean value indicating whether the business entity can be deleted.</returns>
    Task<bool> EvaluateDelete(SilverBusinessController silverBC, IBusinessEntity data);

    /// <summary>
    /// Evaluates the retrieval of a business entities using the provided silverBC.
    /// </summary>
    /// <param name="silverBC">The silver business controller used for evaluation.</param>
    /// <param name="be">The business entity to evaluate.</param>
    /// <returns>A boolean value indicating whether the business entities can be retrieved.</returns>
    Task<bool> EvaluateRetrieve(SilverBusinessController silverBC, IBusinessEntity be);

    /// <summary>
    /// Evaluates the update of a business entity using the provided silverBC.
    /// </summary>
    /// <param name="silverBC">The silver business controller used for evaluation.</param>
    /// <param name="be">The business entity to evaluate.</param>
    /// <returns>A boolean value indicating whether the business entity was updated.</returns>
    Task<bool> EvaluateUpdate(SilverBusinessController silverBC, IBusinessEntity be);

    // ✅ Method to execute a MethodCallerAction dynamically
    Task<T> RunMethodCaller<T>(IMethodEvaluationContext wrapper, MethodCallerAction method, string propertyName);
    /// <summary>
    /// Non-generic form of RunMethodCaller. returnType picks the result type at runtime, and the
    /// result comes back boxed as object.
    /// </summary>
    Task<object> RunMethodCaller(IMethodEvaluationContext wrapper, MethodCallerAction method, string propertyName, ActionVariableTypes returnType);
    /// <summary>
    /// Overload without an evaluation context. It names the caller instead of a property.
    /// </summary>
    Task<T> RunMethodCaller<T>(MethodCallerAction method, string callerName);
    /// <summary>
    /// Validates a business entity against its controller as a whole.
    /// </summary>
    Task ValidateAll(SilverBusinessController silverBC, IBusinessEntity businessEntity);

    /// <summary>
    /// this method handles the AlwaysShowHeader value, this should only be set if this is a true boolean
    /// </summary>
    /// <param name="businessEntity"></param>
    /// <param name="property"></param>
    /// <returns></returns>
    Task ValidateAlwaysShowHeader(IBusinessEntity businessEntity, BusinessEntityProperty property);

    /// <summary>
    /// this method validates the values of BusinessEntitySourceIdentifier to a matching true boolean property
    /// </summary>
    /// <param name="businessEntity"></param>
    /// <returns></returns>
    Task ValidateBusinessEntitySourceIdentifier(IBusinessEntity businessEntity, EditModes editModes);

    /// <summary>
    /// Print deprecation message when the user uses the old IsDefault flag
    /// </summary>
    Task ValidateDefaultValue(IBusinessEntity businessEntity, bool isNewSbe);

    /// <summary>
    /// this method handles the ESearchField value, this should only be set if this is a true string property
    /// </summary>
    /// <param name="businessEntity"></param>
    /// <returns></returns>
    Task ValidateeSearchField(IBusinessEntity businessEntity, BusinessEntityProperty property);

    /// <summary>
    /// this method handles the HideFromUI value, this should only be set if this is a true boolean, so it will only hide a when it is true
    /// </summary>
    /// <param name="businessEntity"></param>
    /// <param name="property"></param>
    /// <returns></returns>
    Task ValidateHideFromUi(IBusinessEntity businessEntity, BusinessEntityProperty property);

    /// <summary>
    /// Validates the MethodCallerAction to run
    /// </summary>
    /// <param name="methodCaller"></param>
    /// <returns></returns>
    Task<ReturnAction> ValidateMethodAction(MethodCallerAction methodCaller, IMethodEvaluationContext? wrapper = null);

    /// <summary>
    /// this method physical database sets all the properties in the business entity to  "AlwaysShowHeader" false, except the ones that have something in the BusinessEntitySourceIdentifier field
    ///  for those properties it will set the related bool property to true
    /// </summary>
    /// <param name="businessEntity"></param>
    /// <param name="silverBC"></param>
    /// <returns></returns>
    Task ValidatePropertiesAlwaysShowHeader(SilverBusinessController silverBC, IBusinessEntity businessEntity);

    /// <summary>
    /// Checks HideFromUI on every property of the entity, where ValidateHideFromUi checks one
    /// property.
    /// </summary>
    Task ValidatePropertiesHideFromUi(IBusinessEntity businessEntity);
    /// <summary>
    /// Checks ReadOnly on every property of the entity, where ValidateReadOnly checks one property.
    /// </summary>
    Task ValidatePropertiesReadOnly(IBusinessEntity businessEntity);
    /// <summary>
    /// Checks the search field setting on every property of the entity.
    /// </summary>
    Task ValidatePropertiesSearchField(IBusinessEntity businessEntity);
    /// <summary>
    /// Checks the source identifier of one property.
    /// </summary>
    Task ValidatePropertySourceIdentifier(IBusinessEntity businessEntity, BusinessEntityProperty property);

    /// <summary>
    /// a readonly field should only be activated if  AllowCreate, AllowEditing, AllowBulkUpdate is false and AllowDeleting is true
    /// </summary>
    /// <param name="businessEntity"></param>
    /// <param name="property"></param>
    /// <returns></returns>
    Task ValidateReadOnly(IBusinessEntity businessEntity, BusinessEntityProperty property);

    /// <summary>
    /// Validates the visibility of a SilverDynamicMenu by evaluating its associated ReturnAction
    /// </summary>
    /// <param name="sdm"></param>
    /// <returns></returns>
    Task<bool> ValidateVisible(SilverDynamicMenu sdm);

    /// <summary>
    /// Visible logic for menu items
    /// </summary>
    /// <param name="smi"></param>
    /// <returns></returns>
    Task<bool> ValidateVisible(SilverMenuItem smi);
}
