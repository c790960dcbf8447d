using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Models;
using Silver.Core;
using Silver.Models.ViewModels;
using Silver.Application;

namespace Silver.Services;

/// <summary>
/// Contract for working with business controllers and their entities (SBEs): resolving controllers,
/// loading, listing, counting, inserting, updating and deleting entities, reading lookups and the
/// current solution. Most operations come in two forms, one taking a SilverBusinessController and
/// one taking its name. Write methods carry suppressNotification and suppressWarningNotification
/// flags that default to false. Insert and update also carry saveChanges, which defaults to true.
/// </summary>
public interface IControllerService
{
    /// <summary>
    /// Fully qualified as Silver.Core.Errors.
    /// </summary>
    Silver.Core.Errors Errors { get; }

    /// <summary>
    /// Takes an expression plus a domain and an identifier, and returns an untyped result that
    /// callers have to cast.
    /// </summary>
    object BasementCallExecute(string basementCallExpression, string domain, string identifier);

    /// <summary>
    /// Calculates display data of user repository view model.
    /// </summary>
    /// <param name="calculateText">Calculation text.</param>
    /// <returns>Value of calculated display data.</returns>
    string CalculateDisplayData(string calculateText, DataRow row);

    /// <summary>
    /// Deletes business entity model
    /// </summary>
    /// <param name="businessEntity">Business entity model to delete.</param>
    /// <param name="controller">Business controller to use.</param>
    /// <param name="suppressNotification">If set, will not throw a notification to UI</param>
    /// <returns>Object containing information about the deletion.</returns>
    SilverActionResult DeleteSbe(IBusinessEntity businessEntity, SilverBusinessController controller
        , bool suppressNotification, bool suppressWarningNotification);

    /// <summary>
    /// Deletes business entity model
    /// </summary>
    /// <param name="businessEntity">Business entity model to delete.</param>
    /// <param name="controller">Business controller to use.</param>
    /// <param name="suppressNotification">If set, will not throw a notification to UI</param>
    /// <returns>Object containing information about the deletion.</returns>
    Task<SilverActionResult> DeleteSbeAsync(IBusinessEntity businessEntity, SilverBusinessController controller = null
        , bool suppressNotification = false, bool suppressWarningNotification = false);

    /// <summary>
    /// Deletes business entity model.
    /// </summary>
    /// <param name="controller">Business controller.</param>
    /// <param name="id">ID of business entity.</param>
    /// <param name="suppressNotification">If set, will not throw a notification to UI</param>
    /// <returns>Object containing information about the deletion.</returns>
    Task<SilverActionResult> DeleteSbeAsync(SilverBusinessController controller, string id, bool suppressNotification = false
        , bool suppressWarningNotification = false);

    /// <summary>
    /// Deletes business entity model.
    /// </summary>
    /// <param name="controllerName">Controller name.</param>
    /// <param name="id">ID of business entity.</param>
    /// <param name="suppressNotification">If set, will not throw a notification to UI</param>
    /// <returns>Object containing information about the deletion.</returns>
    Task<SilverActionResult> DeleteSbeAsync(string controllerName, string id, bool suppressNotification = false
        , bool suppressWarningNotification = false);

    /// <summary>
    /// Executes an extended method by type name.
    /// </summary>
    /// <param name="extendedMethodName">Extended method .Net type name.</param>
    /// <param name="sbe">Business entity to be sent to the extended method execution.</param>
    /// <returns>Processed Business entity.</returns>
    SilverActionResult ExecuteExtendedMethod(string extendedMethodName, SilverBusinessEntity sbe, bool suppressNotification
        , bool suppressWarningNotification = false);

    /// <summary>
    /// Gets a business controller by business entity model.
    /// </summary>
    /// <param name="be">Business entity model to get the controller.</param>
    /// <returns>Business controller by business entity.</returns>
    SilverBusinessController GetController(IBusinessEntity be, string listName = null);

    /// <summary>
    /// Gets business controller by business controller ID.
    /// </summary>
    /// <param name="controllerName">Business controller ID.</param>
    /// <returns>Business controller by controller ID.</returns>
    SilverBusinessController GetController(string controllerName, string listName = null);

    /// <summary>
    /// Gets business controller by business controller ID. asynchronous
    /// </summary>
    /// <param name="controllerName">Business controller ID.</param>
    /// <returns>Business controller by controller ID.</returns>
    Task<SilverBusinessController> GetControllerAsync(string controllerName, string listName = null);

    /// <summary>
    /// Gets collection of controller names found in controller folder.
    /// </summary>
    /// <returns>Collection of business controller names.</returns>
    IEnumerable<string> GetControllersName(); 

    /// <summary>
    /// Gets current solution.
    /// </summary>
    /// <returns>Current solution.</returns>
    SilverSolution GetCurrentSolution();

    /// <summary>
    /// Returns the rows of a named lookup as a DataTable, optionally filtered and paged with skip
    /// and take. This overload takes the solution object itself.
    /// </summary>
    Task<DataTable> GetLookup(SilverSolution solution, string lookupName, SilverLookUpFilters filter = null
        , int skip = 0, int take = 0);
    /// <summary>
    /// Here solutionName comes before skip and take, so positional arguments line up differently
    /// from the overload above. A call such as GetLookup("x", null, 10, 20) matches neither
    /// overload, so pass skip and take by name.
    /// </summary>
    Task<DataTable> GetLookup(string lookupName, SilverLookUpFilters filter = null
        , string solutionName = null, int skip = 0, int take = 0);

    /// <summary>
    /// Count counterpart of GetLookup. It has no skip or take, so it counts every row that the
    /// filter lets through.
    /// </summary>
    Task<int> GetLookupCount(SilverSolution solution, string lookupName, SilverLookUpFilters filter = null);
    /// <summary>
    /// Same count keyed by lookup and solution name. solutionName is last here, as in the GetLookup
    /// overload with the same shape.
    /// </summary>
    Task<int> GetLookupCount(string lookupName, SilverLookUpFilters filter = null, string solutionName = null);

    /// <summary>
    /// Gets lookup.
    /// </summary>
    /// <param name="lookupName">The lookup name.</param>
    /// <returns>Lookup table.</returns>
    Task<List<SilverComboBoxModel>> GetLookupComboBox(SilverSolution solution, string lookupName, SilverLookUpFilters filter = null);

    /// <summary>
    /// Gets new SBE for controller, table has key field defined, create default
    /// Business Entity if not use BusinessEntity.GetBusinessEntity(namespace+tablename)
    /// </summary>
    /// <param name="Sbc">Controller</param>
    /// <param name="be">Will call SilverCentralFactory.GetController with this param
    /// use for moduled solution forcing entity</param>
    Task<SilverBusinessEntity> GetNewSbe(SilverBusinessController Sbc, IBusinessEntity be = null);

    /// <summary>
    /// Gets new SBE for controller name, table has key field defined, create default
    /// Business Entity if not use BusinessEntity.GetBusinessEntity(namespace+tablename)
    /// </summary>
    /// <param name="controllerName">Controller name</param>
    /// <param name="be">Will call SilverCentralFactory.GetController with this param
    /// use for moduled solution forcing entity</param>
    Task<SilverBusinessEntity> GetNewSbe(string controllerName, IBusinessEntity be = null);

    /// <summary>
    /// Gets single SBE by guid, async.
    /// </summary>
    /// <param name="SilverBC">Controller.</param>
    /// <param name="guid">GUID - primary key</param>
    /// <returns>SilverBusinessEntity (SBE) by primary key.</returns>
    Task<SilverBusinessEntity> GetSbeAsync(SilverBusinessController SilverBC, string guid);

    /// <summary>
    /// Gets single SBE by guid, async.
    /// </summary>
    /// <param name="controllerName">Controller name.</param>
    /// <param name="guid">GUID - primary key</param>
    /// <returns>SilverBusinessEntity (SBE) by primary key.</returns>
    Task<SilverBusinessEntity> GetSbeAsync(string controllerName, string guid);

    /// <summary>
    /// Gets search parameter business entities by search fields
    /// </summary>
    /// <param name="silverBc">company controller specified in UserTicket</param>
    /// <param name="sortField">
    ///     <para> Model for sorting column </para>
    /// </param>
    /// <param name="groupBy">Name of list to group by</param>
    /// <returns>Silver Task with object list</returns>
    Task<SilverBusinessEntityList> GetSbelAsync(SilverBusinessController silverBc,
        List<SearchFieldModel> searchFields,
        SortFieldsModel sortField = null,
        string groupBy = null,
        int startRow = 0, int take = 1000,
        string businessEntityListName = null);

    /// <summary>
    /// Gets search parameter business entities by search fields
    /// </summary>
    /// <param name="controllerName">company controller specified in UserTicket</param>
    /// <param name="sortField">
    ///     <para> Model for sorting column </para>
    /// </param>
    /// <returns>Silver Task with object list</returns>
    Task<SilverBusinessEntityList> GetSbelAsync(string controllerName,
        List<SearchFieldModel> searchFields,
        SortFieldsModel sortField = null,
        string groupBy = null,
        int startRow = 0, int take = 1000,
        string businessEntityListName = null);

    /// <summary>
    /// Gets count of SilverBusinessEntityList query
    /// </summary>
    /// <param name="silverBc">Silver controller</param>
    /// <param name="searchFields">Fields to use as filter</param>
    /// <param name="sortField">Fields to use as sorting</param>
    /// <returns>Count of list</returns>
    Task<int> GetSbelCountAsync(SilverBusinessController silverBc,
        List<SearchFieldModel> searchFields,
        SortFieldsModel sortField = null,
        string groupBy = null,
        int startRow = 0);

    /// <summary>
    /// Takes the same parameters as GetSbelCountAsync and returns the entity keys as strings.
    /// GetSbelAsync's take defaults to 1000, but neither this method nor the count has a take
    /// parameter, so neither is bounded by one.
    /// </summary>
    Task<List<string>> GetSbelKeysAsync(SilverBusinessController silverBc,
        List<SearchFieldModel> searchFields,
        SortFieldsModel sortField = null,
        string groupBy = null,
        int startRow = 0);

    /// <summary>
    /// Gets sub controller business entity model from sub controller of main controller.
    /// </summary>
    /// <param name="sbc">Main business controller.</param>
    /// <param name="be">Main controller business entity.</param>
    /// <param name="subController">Configuration properties of business sub controller.</param>
    /// <returns>Model of business entity from sub controller.</returns>
    Task<SilverBusinessEntityList> GetSubController(SilverBusinessController sbc, IBusinessEntity be
        , BusinessSubController subController);

    /// <summary>
    /// Gets sub controller business entity model from sub controller of main controller.
    /// </summary>
    /// <param name="controllerName">Main business controller ID.</param>
    /// <param name="be">Main controller business entity.</param>
    /// <param name="subControllerId">ID of sub controller.</param>
    /// <returns>Model of business entity from sub controller.</returns>
    Task<SilverBusinessEntityList> GetSubController(string controllerName, IBusinessEntity be, string subControllerId
        , string listName = null);

    /// <summary>
    /// Gets User Controller.
    /// </summary>
    /// <returns>User controller.</returns>
    SilverBusinessController GetUserBusinessController();

    /// <summary>
    /// Gets user business entity.
    /// </summary>
    Task<SilverBusinessEntity> GetUserSbeAsync();

    /// <summary>
    /// Gets solution of provided user session.
    /// </summary>
    /// <param name="userSession">User session.</param>
    /// <returns>User solution.</returns>
    SilverSolution GetUserSolution(SilverUserSession userSession);

    /// <summary>
    /// Inserts business entity model
    /// </summary>
    /// <param name="businessEntity">Business entity model to insert.</param>
    Task InsertSbeAsync(IBusinessEntity businessEntity, bool suppressNotification = false
        , bool suppressWarningNotification = false, bool saveChanges = true);

    /// <summary>
    /// Inserts business entity model with business controller. Be carefull when passing different business entity than
    /// the controller working model, a mapping must exist between the two.
    /// </summary>
    /// <param name="businessEntity">Business entity model to insert.</param>
    /// <param name="silverBc">Business controller to use</param>
    /// <param name="suppressNotification">If set, will not throw a notification to UI</param>
    Task InsertSbeAsync(SilverBusinessController silverBc, IBusinessEntity businessEntity, bool suppressNotification = false
        , bool suppressWarningNotification = false, bool saveChanges = true);

    /// <summary>
    /// Updates business entity model.
    /// </summary>
    /// <param name="businessEntity">Business entity model to update.</param>
    /// <returns>Task.</returns>
    Task UpdateSbeAsync(IBusinessEntity businessEntity, bool suppressNotification = false
        , bool suppressWarningNotification = false, bool saveChanges = true);

    /// <summary>
    /// Updates business entity model.
    /// </summary>
    /// <param name="businessEntity">Business entity model to update.</param>
    /// <param name="silverBc">Business controller to use.</param>
    /// <returns>Task.</returns>
    Task UpdateSbeAsync(SilverBusinessController silverBc, IBusinessEntity businessEntity, bool suppressNotification = false
        , bool suppressWarningNotification = false, bool saveChanges = true);

    /// <summary>
    /// Updates business entity model with returning result.
    /// </summary>
    /// <param name="businessEntity">Business entity model to update.</param>
    /// <returns>Task.</returns>
    Task<SilverActionResult> UpdateSbeWithResultAsync(IBusinessEntity businessEntity, bool suppressNotification = false
        , bool suppressWarningNotification = false);

    /// <summary>
    /// Upserts business entity model.
    /// </summary>
    /// <param name="silverBusinessEntity">Business entity model to update</param>
    Task UpsertSbeAsync(SilverBusinessEntity silverBusinessEntity, bool suppressNotification = false
        , bool suppressWarningNotification = false);

    /// <summary>
    /// Unlike GetNewSbe, this is synchronous. It returns a SilverBusinessEntityList for the named
    /// controller.
    /// </summary>
    SilverBusinessEntityList GetNewSbel(string controllerName);

    /// <summary>
    /// Same as above for a controller instance.
    /// </summary>
    SilverBusinessEntityList GetNewSbel(SilverBusinessController silverBc);
}
