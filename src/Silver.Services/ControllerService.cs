/*
 * Connects the UI to the Silver business layer for the logged-in user. It resolves the user's
 * solution and business controllers, then uses them to read lookup tables, fetch, list, create,
 * update and delete business entities, run extended methods and basement calls, and build filtered
 * lists for sub-controllers. Fetch and new-entity paths set display text and run the method
 * evaluator's default-value and validation passes before returning an entity. Save paths validate
 * the source identifier, compress thumbnails, call the controller, copy its errors into the shared
 * Errors property and raise notifications. Several operations replace or clear Errors, so callers
 * should read it straight after the call they care about.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Extensions;
using Silver.Models;
using Silver.Models.EditModel.Lookup;
using Silver.Models.Enums;
using Silver.Models.SilverModels;
using Silver.Models.ViewModels;
using Silver.Security.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Silver.Services
{
    public class ControllerService : IControllerService
    {
        private readonly ISolutionService solutionService;
        private readonly IUserService _userService;
        private readonly NavigationManager _navManager;

        private readonly IValueEvaluatorService valueEvaluatorService;
        private readonly IMethodEvaluator methodEvaluator;
        private readonly IImageCompressor imageCompressor;
        private readonly AccessControllerNewFacade _ACNF;
        /// <summary>
        /// Shared result of the last operation that touches it. GetLookup, the lookup counts,
        /// UpdateSbeAsync and InsertSbeAsync replace it, while BasementCallExecute and
        /// UpdateSbeWithResultAsync clear it first. GetLookupComboBox, DeleteSbe and
        /// ExecuteExtendedMethod leave it untouched.
        /// </summary>
        public Errors Errors { get; private set; }
        public ControllerService(  ISolutionService solutionService, IUserService userService,
                                        IAccessControllerNewFacadeFactory acnfFactory,  NavigationManager navManager,
                                        IValueEvaluatorService valueEvaluatorService, IMethodEvaluator methodEvaluator,
                                        IImageCompressor imageCompressor)
        {
            Errors = new Errors();
            this.solutionService = solutionService;
            _userService = userService;
            _navManager = navManager;
            this.valueEvaluatorService = valueEvaluatorService;
            this.methodEvaluator = methodEvaluator;
            this.imageCompressor = imageCompressor;
            // The facade is built once, from the user logged in when this service is constructed,
            // and is reused by every lookup call. Its ActionResult is the source of lookup errors
            // later on.
            _ACNF = acnfFactory.GetAccessControllerNewFacade(userService.GetLoggedInUser());

        }

        public IEnumerable<string> GetControllersName()
        {
            SilverSolution currentSolution = GetCurrentSolution();
            return currentSolution.GetBussinessControllersNames();
        }

        /// <summary>
        /// Returns the controller named by the logged-in user's "BusinessController" credential,
        /// read as a string. Returns null when nobody is logged in or the credential is absent.
        /// </summary>
        public SilverBusinessController GetUserBusinessController()
        {
            SilverUserSession user = _userService.GetLoggedInUser();
            if (user != null)
            {
                var businessController = user.CurrentUserCredentials.FirstOrDefault(x => x.Name == "BusinessController");
                if (businessController != null)
                {
                    return GetController(businessController.ValueToString);
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the entity that represents the current user: the user's own business controller
        /// fetched by the session's CurrentUserControllerID, converted to a string key.
        /// </summary>
        public async Task<SilverBusinessEntity> GetUserSbeAsync()
        {
            SilverUserSession currentUser = _userService.GetLoggedInUser();
            if (currentUser != null)
            {
                SilverBusinessController userController = GetUserBusinessController();
                return await GetSbeAsync(userController, currentUser.CurrentUserControllerID.ToString());
            }
            return null;
        }

        public SilverSolution GetCurrentSolution()
        {
            // The null-conditional yields a null solution name when no user is logged in. The
            // result is also null when SilverApplication.Instance is null.
            string? currentSolution = _userService.GetLoggedInUser()?.CurrentSolution;
            return SilverApplication.Instance?.GetCurrentSolution(currentSolution);
        }

        public SilverSolution GetUserSolution(SilverUserSession userSession)
        {
            return SilverApplication.Instance?.GetCurrentSolution(userSession.CurrentSolution);
        }


        /// <summary>
        /// Every controller lookup in this class goes through here, including the IBusinessEntity
        /// overload and the async wrapper. Being virtual, a subclass can change how controllers are
        /// resolved for all of them.
        /// </summary>
        public virtual SilverBusinessController GetController(string controllerName, string listName = null)
        {
            var controller = SilverApplication.CreateBusinessController(controllerName, userSession: _userService.GetLoggedInUser(), businessEntityListName: listName);

            if (controller != null)
            {
                // Assigns the list name on the returned controller as well, so the controller
                // carries exactly the name that was asked for, null included.
                controller.BusinessEntityListName = listName;
            }

            return controller;
        }

        public async Task<SilverBusinessController> GetControllerAsync(string controllerName, string listName = null)
        {
            // Runs the synchronous controller creation on a thread-pool thread so the caller's
            // thread is not blocked.
            return await Task.Run(() =>
            {
                return GetController(controllerName, listName);
            });
        }

        /// <summary>
        /// Reads one lookup from the given solution as a table, optionally paged. Base lookups that
        /// use calculated display data get an extra leading text column. On no data it returns null
        /// and exposes the facade's errors through Errors.
        /// </summary>
        public async Task<System.Data.DataTable> GetLookup(SilverSolution solution,  string lookupName, SilverLookUpFilters filter = null, int skip = 0, int take = 0)
        {
            // Resetting Errors here means a successful read leaves it empty, whatever an earlier
            // call stored.
            Errors = new ();
            // Task.FromResult does not make the read asynchronous: GetLookUpData runs to
            // completion on the calling thread, and the await then finishes at once.
            DataSet res = await Task.FromResult(solution.GetLookUpData(lookupName, filter: filter, _userService.GetLoggedInUser(), _ACNF));
            if (res != null && res.Tables.Count > 0)
            {
                LookUpConfiguration lookupConfig = solution.GetLookupConfiguration(lookupName);

                // Only lookups of type Base with UseCalculatedDisplayData get the computed column.
                // Every other lookup is paged as it came back.
                if (lookupConfig.LookupType == LookupType.Base && lookupConfig.LookUpDomainBase.UseCalculatedDisplayData)
                {
                    DataTable table = res.Tables[0];

                    // Creates a string-typed column named by the configured header. The type is
                    // resolved from its name, which is equivalent to typeof(string).
                    DataColumn newColumn = new DataColumn(lookupConfig.LookUpDomainBase.CalculatedDisplayDataHeader, System.Type.GetType("System.String"));
                    table.Columns.Add(newColumn);
                    // Moves the new column to position 0, so it becomes the first column of the
                    // table.
                    newColumn.SetOrdinal(0);

                    foreach (DataRow row in table.Rows)
                    {
                        // Fills each row from the template, for example "$$Code$$ - $$Name$$"
                        // becomes "A1 - Alpha" for a row whose Code is A1 and whose Name is Alpha.
                        row[lookupConfig.LookUpDomainBase.CalculatedDisplayDataHeader] = CalculateDisplayData(lookupConfig.LookUpDomainBase.CalculatedDisplayData, row);
                    }
                    return Paginate(table, skip, take);
                }

                return Paginate(res.Tables[0], skip, take);
            }

            // A null DataSet, or one with no tables, is treated as a failure. The facade's last
            // action errors are copied so the caller can show why nothing came back.
            this.Errors = this._ACNF.ActionResult.Errors;
            return null;
        }

        /// <summary>
        /// Counts lookup rows in the given solution. Afterwards Errors holds the facade's errors
        /// only if that count failed.
        /// </summary>
        public async Task<int> GetLookupCount(SilverSolution solution, string lookupName, SilverLookUpFilters filter = null)
        {
            int count = await Task.FromResult(solution.GetLookUpCount(lookupName, filter, _userService.GetLoggedInUser(), _ACNF));
            HarvestLookupCountErrors();
            return count;
        }

        /// <summary>
        /// With a solution name, the count runs against that solution from solutionService. Without
        /// one, it runs through SilverApplication.Instance. Both branches refresh Errors the same
        /// way.
        /// </summary>
        public virtual async Task<int> GetLookupCount(string lookupName, SilverLookUpFilters filter = null, string solutionName = null)
        {
            var user = _userService.GetLoggedInUser();
            if (solutionName != null)
            {
                SilverSolution solution = solutionService.GetSolution(solutionName);
                int count = await Task.FromResult(solution.GetLookUpCount(lookupName, filter, user, _ACNF));
                HarvestLookupCountErrors();
                return count;
            }
            else
            {
                int currentSolutionCount = await Task.FromResult(SilverApplication.Instance.GetLookUpCount(lookupName, filter, user, _ACNF));
                HarvestLookupCountErrors();
                return currentSolutionCount;
            }
        }

        /// <summary>
        /// Replaces Errors with the facade's errors only when the facade's last ActionResult exists
        /// and is Failed. Otherwise it installs a new empty list, so a successful count wipes
        /// earlier errors.
        /// </summary>
        private void HarvestLookupCountErrors()
        {
            if(_ACNF.ActionResult != null && _ACNF.ActionResult.Result == SilverActionResult.SilverActionsResults.Failed)
            {
                Errors = _ACNF.ActionResult.Errors;
            }
            else
                Errors = new Errors();
        }

        /// <summary>
        /// Turns a lookup into combo-box items, one per row. This method does not touch Errors and
        /// returns an empty list when no data comes back. Unlike GetLookup, it does not check
        /// LookupType before using the calculated display data settings.
        /// </summary>
        public async Task<List<SilverComboBoxModel>> GetLookupComboBox(SilverSolution solution, string lookupName, SilverLookUpFilters filter = null)
        {
            List<SilverComboBoxModel> combobox = new ();
            DataSet res = await Task.FromResult(solution.GetLookUpData(lookupName, filter: filter, _userService.GetLoggedInUser(), _ACNF));
            if (res != null && res.Tables.Count > 0)
            {
                LookUpConfiguration lookupConfig = solution.GetLookupConfiguration(lookupName);
                DataTable table = res.Tables[0];
                if (lookupConfig.LookUpDomainBase.UseCalculatedDisplayData)
                {
                    // The column is added and moved first, but it is never filled here. Each
                    // item's Text is computed directly from the template further down.
                    DataColumn newColumn = new DataColumn(lookupConfig.LookUpDomainBase.CalculatedDisplayDataHeader, System.Type.GetType("System.String")); 
                    table.Columns.Add(newColumn);
                    newColumn.SetOrdinal(0);

                }
                foreach (DataRow row in table.Rows)
                {
                    SilverComboBoxModel item = new SilverComboBoxModel();
                    // The item key comes from the configured key column. StringValue is its
                    // ToString form, so a DBNull key becomes an empty string.
                    item.Value = row[lookupConfig.LookUpDomainBase.DataKeyColumnName];
                    item.StringValue = item.Value.ToString();
                    if (lookupConfig.LookUpDomainBase.UseCalculatedDisplayData)
                    {
                        item.Text = CalculateDisplayData(lookupConfig.LookUpDomainBase.CalculatedDisplayData,row);
                    }
                    else
                    {
                        // Without a configured display column, the table's first column is shown.
                        // With calculated display data off, that is the first column the lookup
                        // returned.
                        item.Text = row[string.IsNullOrEmpty(lookupConfig.LookUpDomainBase.DisplayDataColumnName) ? table.Columns[0].ColumnName : lookupConfig.LookUpDomainBase.DisplayDataColumnName].ToString();
                    }
                    combobox.Add(item);
                }
            }
            return combobox;
        }

        /// <summary>
        /// Overridable lookup read with optional paging. A solution name selects that solution and
        /// adds the calculated display column for Base lookups that use one. Without a name, the
        /// application-wide lookup is returned as is, with no calculated column.
        /// </summary>
        public virtual async Task<DataTable> GetLookup(string lookupName, SilverLookUpFilters filter = null, string solutionName = null, int skip = 0, int take = 0)
        {
            Errors = new();
            DataSet res;
            if (solutionName != null)
            {
                SilverSolution solution = solutionService.GetSolution(solutionName);
                res = await Task.FromResult(solution.GetLookUpData(lookupName, filter: filter, _userService.GetLoggedInUser(),_ACNF));
                // The configuration is read before any result is checked, because the condition
                // below needs it.
                LookUpConfiguration lookupConfig = solution.GetLookupConfiguration(lookupName);

                // The same leading-column rule as the other GetLookup overload, applied only when
                // data actually came back.
                if (res != null && res.Tables.Count > 0 && lookupConfig.LookupType == LookupType.Base && lookupConfig.LookUpDomainBase.UseCalculatedDisplayData )
                {
                    DataTable table = res.Tables[0];

                    DataColumn newColumn = new DataColumn(lookupConfig.LookUpDomainBase.CalculatedDisplayDataHeader, System.Type.GetType("System.String"));
                    table.Columns.Add(newColumn);
                    newColumn.SetOrdinal(0);

                    foreach (DataRow row in table.Rows)
                    {
                        row[lookupConfig.LookUpDomainBase.CalculatedDisplayDataHeader] = CalculateDisplayData(lookupConfig.LookUpDomainBase.CalculatedDisplayData,row);
                    }
                }
                
            }
            else
            {
                res = await Task.FromResult(SilverApplication.Instance.GetLookUpData(lookupName, filter: filter, _userService.GetLoggedInUser(), _ACNF));
            }
          
            if (res != null && res.Tables.Count > 0)
            {
                return Paginate(res.Tables[0], skip,take);
            }

            // No table means failure: the facade's errors are surfaced and the method returns
            // null.
            this.Errors = this._ACNF.ActionResult.Errors;
            return null;
        }

        /// <summary>
        /// Returns the source table unchanged when it is null or when neither skip nor take is
        /// positive. Otherwise it copies the chosen rows into a new table.
        /// </summary>
        static DataTable Paginate(DataTable source, int skip, int take)
        {
            if (source == null || (skip <= 0 && take <= 0))
                return source;

            // Clone copies the schema only, so the page table has the same columns and constraints
            // but starts with no rows.
            var dt = source.Clone();
            // A negative skip is treated as 0. For a 10-row table, skip 3 with take 4 yields rows
            // at indexes 3 to 6, and skip 5 with take 0 yields indexes 5 to 9.
            var rows = source.AsEnumerable().Skip(Math.Max(skip, 0));

            // A take of 0 or less means no upper limit after the skip.
            if (take > 0)
                rows = rows.Take(take);

            // ImportRow copies each row into the page table, keeping its values and row state.
            foreach (var r in rows)
                dt.ImportRow(r);

            return dt;
        }

        /// <summary>
        /// Runs a named extended method on a freshly created controller for the entity's name. Any
        /// controller errors become a Failed result with no notification. On success, the method's
        /// AccumulatedUIMessage becomes the main message and a possible redirect follows.
        /// </summary>
        public virtual SilverActionResult ExecuteExtendedMethod(string extendedMethodName, SilverBusinessEntity sbe, bool suppressNotification, bool suppressWarningNotification = false)
        {
            // The controller is created directly rather than through GetController, so no
            // BusinessEntityListName is assigned to it.
            SilverBusinessController controller = SilverApplication.CreateBusinessController(sbe.Name, _userService.GetLoggedInUser());
            controller.ExecuteExtendedMethod(extendedMethodName, false, sbe);
            if (controller.Errors.Count > 0)
            {
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, errors: controller.Errors);
            }
            // The message is taken from the first extended method whose Name equals the requested
            // name.
            SilverActionResult result = new SilverActionResult(SilverActionResult.SilverActionsResults.Success, errors: null, mainMessage: controller.ExtendedMethods.Where(x => x.Name == extendedMethodName).FirstOrDefault().AccumulatedUIMessage);

            if (result.Result == SilverActionResult.SilverActionsResults.Success)
            {
                if (!suppressNotification) { _userService.SetNotification(new Notification() { Message = result.MainMessage, TypeOfNotification = INotification.NotificationType.Success }); }
                // The success notification is set before redirection. The redirect forces a full
                // page load.
                CheckForRedirection(controller, sbe, extendedMethodName);
            }
            else
            {
                if (!suppressWarningNotification) { _userService.SetNotification(new Notification() { Message = result.MainMessage, TypeOfNotification = INotification.NotificationType.Warning }); }
            }
            return result;
        }

        /// <summary>
        /// Evaluates a basement call expression in the context of the current solution and user. It
        /// returns the evaluated value, or null with the reasons in Errors. Errors is cleared
        /// rather than replaced, so it keeps the same list the caller may already hold.
        /// </summary>
        public object BasementCallExecute(string basementCallExpression, string domain, string identifier)
        {
            object res = null;
            Errors.Clear();
            SilverSolution solution = GetCurrentSolution();
            SilverUserSession userSession = _userService.GetLoggedInUser();
            // The evaluation context combines the application configuration document, the current
            // solution's name and a proxy of the logged-in session.
            ValueEvaluatorContext context = new ValueEvaluatorContext(SilverApplication.Instance.Configuration.ApplicationDocument, solution.Configuration.Name, userSession.GetUserSessionProxy());

            // The inline form is checked first. "BasementCall:..." never matches "Basement:"
            // because the ninth character is 'C', not ':', so the two prefixes cannot be confused.
            if (basementCallExpression.StartsWith("Basement:"))
            {
                var eval = new ValueEvaluator(context);
                // Evaluation can fail as a whole, which adds a generic error, or succeed while
                // still reporting its own errors, which are copied. A value is returned only when
                // both checks pass.
                if (eval.EvaluateBasementCall(basementCallExpression, domain: domain, identifier: identifier))
                {
                    if (eval.Errors.Count == 0)
                    {
                        res = eval.Value;
                    }
                    else
                    {
                        this.Errors.AddRange(eval.Errors);
                    }
                }
                else
                {
                    this.Errors.Add(new Error("Basement call can not be executed:" + basementCallExpression));
                }
            }
            else if (basementCallExpression.StartsWith("BasementCall:"))
            {
                // The named form looks up a stored basement call configuration in the solution's
                // configuration file. When none is found, no error is added and the method returns
                // null.
                var basementCall = BasementCallConfiguration.GetBasementCallConfiguration(solution.Configuration.Name, basementCallExpression, solution.ConfigurationManager.ConfigurationFile);
                if (basementCall != null)
                {
                    var eval = new ValueEvaluator(context);
                    if (eval.EvaluateBasementCall(basementCall, domain: domain, identifier: identifier))
                    {
                        if (eval.Errors.Count == 0)
                        {
                            res = eval.Value;
                        }
                        else
                        {
                            this.Errors.AddRange(eval.Errors);
                        }
                    }
                    else
                    {
                        this.Errors.Add(new Error("Basement call can not be executed:" + basementCallExpression));
                    }
                }
            }
            else
            {
                // Any other text is rejected with an error that includes the expression.
                this.Errors.Add(new Error("Expression does not evaluate to a basementcall: " + basementCallExpression));
            }
            return res;
        }

        /// <summary>
        /// After a successful extended method, navigates to that method's SuccessUrl when one is
        /// configured. Without a SuccessUrl the user stays on the current page.
        /// </summary>
        private void CheckForRedirection(SilverBusinessController sbc, SilverBusinessEntity sbe, string extendedMethodName)
        {
            var extMethod = sbc.ExtendedMethods.Where(x => x.Name == extendedMethodName).FirstOrDefault();

            if (extMethod?.SuccessUrl is not null)
            {
                // forceLoad makes the browser perform a full page load instead of an in-app
                // navigation.
                _navManager.NavigateTo(extMethod.SuccessUrl, forceLoad: true);
            }
        }

        /// <summary>
        /// Deletes an entity through the given controller, or through one resolved from the
        /// entity's configuration name when none is given. Failures produce one notification per
        /// error unless suppressed, plus a Failed result. The service's Errors property is not
        /// changed.
        /// </summary>
        public SilverActionResult DeleteSbe(IBusinessEntity businessEntity, SilverBusinessController controller, bool suppressNotification, bool suppressWarningNotification)
        {
            if (controller == null) controller = GetController(businessEntity);
            controller.Delete(businessEntity);
            if (controller.Errors.Count > 0)
            {
                if (!suppressWarningNotification)
                {
                    this.NotifyError(controller.Errors);
                }
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, errors: controller.Errors);
            }
            // The success message is fixed text and is skipped when suppressNotification is set.
            if (!suppressNotification) { _userService.SetNotification(new Notification() { Message = $"Item deleted successfully!", TypeOfNotification = INotification.NotificationType.Success }); }
            return new SilverActionResult(SilverActionResult.SilverActionsResults.Success);
        }

        public async Task<SilverActionResult> DeleteSbeAsync(IBusinessEntity businessEntity, SilverBusinessController controller = null, bool suppressNotification = false, bool suppressWarningNotification = false)
        {
            // Runs the synchronous delete on a thread-pool thread.
            return await Task.Run(() =>
            {
                return DeleteSbe(businessEntity, controller, suppressNotification, suppressWarningNotification);
            });
        }

        public async Task<SilverActionResult> DeleteSbeAsync(string controllerName, string id, bool suppressNotification = false, bool suppressWarningNotification = false)
        {
            SilverBusinessController controller = GetController(controllerName);
            return await DeleteSbeAsync(controller, id, suppressNotification, suppressWarningNotification);
        }

        /// <summary>
        /// Loads the entity by id first, which also sets its display text and runs the validation
        /// passes, and then deletes its Data through the same controller.
        /// </summary>
        public async Task<SilverActionResult> DeleteSbeAsync(SilverBusinessController controller, string id, bool suppressNotification = false, bool suppressWarningNotification = false)
        {
            SilverBusinessEntity sbe = await GetSbeAsync(controller, id);
            return DeleteSbe(sbe.Data, controller, suppressNotification, suppressWarningNotification);
        }

        /// <summary>
        /// Fetches one entity by key through a search entity built from the controller's main
        /// entity. A found entity gets its display text and both validation passes. A missing one
        /// is returned with NotFound set, so callers must check that flag.
        /// </summary>
        public async Task<SilverBusinessEntity> GetSbeAsync(SilverBusinessController SilverBC, string guid)
        {
            var sbe = SilverBC.MainBusinessEntity.MakeSearchEntity();
            sbe.Fetch(guid);
            if (!sbe.NotFound)
            {
                // Display text comes from evaluating the configured DisplayText template as a
                // string parameter against the fetched data.
                sbe.Data.DisplayText = valueEvaluatorService.GetParameterValue(new SilverParameter() { Value = sbe.Configuration.DisplayText, ParameterType = SilverParameterType.String }, sbe.Data);
                // Default values are evaluated with false here and with true in GetNewSbe, so
                // existing and new entities go through the same routine under different flags.
                await methodEvaluator.ValidateDefaultValue(sbe.Data,false);
                await methodEvaluator.ValidateAll(SilverBC, sbe.Data);
            }
            return sbe;
        }

        public async Task<SilverBusinessEntity> GetSbeAsync(string controllerName, string guid)
        {
            return await GetSbeAsync(GetController(controllerName), guid);
        }

        /// <summary>
        /// Builds an unsaved entity for the controller. It wraps the supplied business entity, or
        /// else a new data instance created from the main entity's data configuration. It then runs
        /// default values, with the new-entity flag set to true, and full validation.
        /// </summary>
        public async Task<SilverBusinessEntity> GetNewSbe(SilverBusinessController Sbc , IBusinessEntity be = null)
        {
            var sbe = Sbc.InstantiateSilverBusinessEntity(Sbc.MainBusinessEntity.Configuration);
            if (be is null)
                sbe.Data = Sbc.InstantiateBusinessEntity(Sbc.MainBusinessEntity.Data.Configuration, true);
            else
                sbe.Data = be;
            await methodEvaluator.ValidateDefaultValue(sbe.Data,true);
            await methodEvaluator.ValidateAll(Sbc, sbe.Data);
            return sbe;
        }

        public async Task<SilverBusinessEntity> GetNewSbe(string controllerName, IBusinessEntity be = null)
        {
            return await GetNewSbe(GetController(controllerName), be);
        }

        public SilverBusinessEntityList GetNewSbel(string controllerName)
        {
            return GetNewSbel(GetController(controllerName));
        }

        public SilverBusinessEntityList GetNewSbel(SilverBusinessController silverBc)
        {
            // Creates an empty list shaped by the controller's main list configuration, without
            // loading any entities.
            return silverBc.InstantiateSilverBusinessEntityList(silverBc.Configuration.MainListConfiguration);
        }

        /// <summary>
        /// Loads a page of entities. Search values and sort flags are written onto the properties
        /// of a search entity, which is then passed to the list along with startRow and take. Each
        /// loaded entity then gets display text, an optional navigation URL and a delete
        /// evaluation.
        /// </summary>
        public async Task<SilverBusinessEntityList> GetSbelAsync(SilverBusinessController silverBc, List<SearchFieldModel> searchFields, SortFieldsModel sortField = null, string groupBy = null, int startRow = 0, int take = 1000, string businessEntityListName = null)
        {
            SilverBusinessEntityList sbel = silverBc.InstantiateSilverBusinessEntityList(silverBc.Configuration.MainListConfiguration);
            SilverBusinessEntity sbe = silverBc.MainBusinessEntity.MakeSearchEntity();

            // Filters must be on the search entity before loading, because GetEntitiesAsync
            // receives that entity as its query.
            AddSearchFields(searchFields, sbe);

            // Sort flags must likewise be set before the load.
            AddSortField(sortField, sbe, groupBy);

            await sbel.GetEntitiesAsync(sbe, silverBc.BusinessObjects, startRow, take);

            if (sbel.Count > 0)
            {
                foreach (var silverSbe in sbel)
                {
                    silverSbe.Data.DisplayText = valueEvaluatorService.GetParameterValue(new SilverParameter() { Value= silverSbe.Configuration.DisplayText, ParameterType = SilverParameterType.String }, silverSbe.Data);
                    // A navigation URL is only computed when the main list configuration defines a
                    // template for it.
                    if (!string.IsNullOrEmpty(silverBc.Configuration.MainListConfiguration.Base.NavigationUrl))
                    {
                        silverSbe.Data.NavigationUrl = valueEvaluatorService.GetParameterValue(new SilverParameter() { Value = silverBc.Configuration.MainListConfiguration.Base.NavigationUrl, ParameterType = SilverParameterType.String }, silverSbe.Data);

                    }
                    // Each listed entity goes through the method evaluator's delete evaluation
                    // against the controller.
                    this.methodEvaluator.EvaluateDelete(silverBc, silverSbe.Data);
                }
            }

            return sbel;
        }

        /// <summary>
        /// Runs the same search with take 1, keeping the fetched page small, and returns the list's
        /// SelectCount from its Base.
        /// </summary>
        public async Task<int> GetSbelCountAsync(SilverBusinessController silverBc, List<SearchFieldModel> searchFields, SortFieldsModel sortField = null, string groupBy = null, int startRow = 0)
        {
            SilverBusinessEntityList sbel = await GetSbelAsync(silverBc, searchFields, sortField, groupBy, startRow, 1);
            return sbel.Base.SelectCount;
        }

        public async Task<List<string>> GetSbelKeysAsync(SilverBusinessController silverBc, List<SearchFieldModel> searchFields, SortFieldsModel sortField = null, string groupBy = null, int startRow = 0)
        {
            // Runs the same search with take 1 and returns AllKeyValues from the list's Base.
            SilverBusinessEntityList sbel = await GetSbelAsync(silverBc, searchFields, sortField, groupBy, startRow, 1);
            return sbel.Base.AllKeyValues;
        }

        /// <summary>
        /// Sets ordering flags on the search entity. The groupBy property is always made active and
        /// ascending. A sortField switches off every other property except the groupBy one and then
        /// activates the sort property. For example, groupBy "Region" with sort Name "descending"
        /// leaves Region ascending and Name descending active, and every other property inactive.
        /// </summary>
        private static void AddSortField(SortFieldsModel sortField, SilverBusinessEntity sbe, string groupBy)
        {
            if (groupBy != null)
            {
                var prop = sbe.Data.Properties.Where(x => x.MappingPropertyName == groupBy).FirstOrDefault();

                if (prop != null)
                {
                    prop.RuntimeOrderFieldActive = true;
                    prop.RuntimeOrderDirection = OrderPropertyDefaultSortOrder.Ascending;
                }
            }
            // Without a sortField, the flags already set on other properties are left as they
            // were, so the grouping adds to any default ordering.
            if (sortField != null)
            {
                sbe.Data.Properties.Where(x => x.MappingPropertyName != groupBy).ToList().ForEach(x => x.RuntimeOrderFieldActive = false);
                var prop = sbe.Data.Properties.Where(x => x.MappingPropertyName == sortField.Name).FirstOrDefault();

                if (prop != null)
                {
                    prop.RuntimeOrderFieldActive = true;
                    // Only the exact lowercase text "ascending" gives ascending order. Any other
                    // direction, such as "Ascending" or "asc", sorts descending. If the sort
                    // property is the groupBy property, this direction replaces the ascending one
                    // set above.
                    prop.RuntimeOrderDirection = sortField.Direction == "ascending" ? OrderPropertyDefaultSortOrder.Ascending : OrderPropertyDefaultSortOrder.Descending;
                }
            }
        }

        /// <summary>
        /// Copies each search field onto the matching search-entity property. A field that names no
        /// existing property is skipped without a message. The operator is compared
        /// case-insensitively through ToLower.
        /// </summary>
        private void AddSearchFields(List<SearchFieldModel> searchFields, SilverBusinessEntity sbe)
        {
            if (searchFields != null)
            {
                foreach (SearchFieldModel rsf in searchFields)
                {
                    var prop = sbe.Data.Property(rsf.PropertyName);
                    if (prop != null)
                    {
                        // A date value takes precedence over the plain value.
                        prop.Value = rsf.ValueDate != null ? rsf.ValueDate : rsf.Value;
                        prop.SearchOperator = rsf.Operator;
                        if(rsf.Operator.ToLower() == "between" || rsf.Operator.ToLower() == "notbetween")
                        {
                            // Range operators also need an end value, again preferring the date
                            // form.
                            prop.SearchRangeEndValue = rsf.ValueEndDate != null ? rsf.ValueEndDate : rsf.ValueEnd;
                        }
                        else if (rsf.Operator.ToLower() == "in")
                        {
                            // The "in" operator requires a Value that is an IEnumerable. Otherwise
                            // the user gets a failure notification, but the search still runs with
                            // the other fields.
                            var list = rsf.Value as System.Collections.IEnumerable;
                            if (list != null)
                            {
                                prop.InValues = rsf.Value;
                            }
                            else
                            {
                                _userService.SetFailedNotification($"Property '{prop.Name}' in '{sbe.Name}' uses 'In' operator for search. it needs to have a List as Value");
                            }
                        }
                    }
                }
            }
        }

        public async Task<SilverBusinessEntityList> GetSbelAsync(string controllerName, List<SearchFieldModel> searchFields, SortFieldsModel sortField = null, string groupBy = null, int startRow = 0, int take = 1000, string businessEntityListName = null)
        {
            // The list name is used to create the controller and is also passed along to the
            // overload.
            SilverBusinessController silverBc = GetController(controllerName, businessEntityListName);
            return await GetSbelAsync(silverBc, searchFields, sortField, groupBy, startRow, take, businessEntityListName);
        }

        /// <summary>
        /// Updates an entity through a controller resolved from the entity's configuration name.
        /// </summary>
        public async Task UpdateSbeAsync(IBusinessEntity businessEntity, bool suppressNotification = false, bool suppressWarningNotification = false, bool saveChanges = true)
        {
            SilverBusinessController controller = GetController(businessEntity);
            await UpdateSbeAsync(controller, businessEntity, suppressNotification, suppressWarningNotification, saveChanges);
        }
        public async Task<SilverActionResult> UpdateSbeWithResultAsync(IBusinessEntity businessEntity, bool suppressNotification = false, bool suppressWarningNotification = false)
        {
            // Clears Errors first. The update below replaces Errors with the controller's errors,
            // and the result is built from what ends up there.
            Errors.Clear();
            await UpdateSbeAsync(businessEntity, suppressNotification, suppressWarningNotification);

            return Errors.Count == 0 ? new SilverActionResult(SilverActionResult.SilverActionsResults.Success) : new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, Errors);

        }
        public SilverBusinessController GetController(IBusinessEntity be, string listName = null)
        {
            return GetController(be.Configuration.Name, listName);
        }
        public async Task InsertSbeAsync(IBusinessEntity businessEntity, bool suppressNotification = false, bool suppressWarningNotification = false, bool saveChanges = true)
        {
            SilverBusinessController controller = GetController(businessEntity);
            await InsertSbeAsync(controller, businessEntity, suppressNotification, suppressWarningNotification, saveChanges);
        }

        /// <summary>
        /// Chooses insert for an entity in EditModes.New and update for any other edit mode, both
        /// saving with default settings.
        /// </summary>
        public async Task UpsertSbeAsync(SilverBusinessEntity silverBusinessEntity, bool suppressNotification = false, bool suppressWarningNotification = false)
        {
            if (silverBusinessEntity.Data.EditMode == EditModes.New)
            {
                await InsertSbeAsync(silverBusinessEntity.Data,suppressNotification,suppressWarningNotification);
            }
            else
            {
                await UpdateSbeAsync(silverBusinessEntity.Data, suppressNotification, suppressWarningNotification);
            }
        }

        /// <summary>
        /// Runs the update pipeline on a thread-pool thread. It validates the source identifier in
        /// Modify mode, regenerates thumbnails, saves without updating children, then copies the
        /// controller's errors and notifies. With saveChanges false the validation and thumbnail
        /// steps still run, and the success notification still appears if the controller holds no
        /// errors.
        /// </summary>
        public async Task UpdateSbeAsync(SilverBusinessController silverBc, IBusinessEntity businessEntity, bool suppressNotification = false, bool suppressWarningNotification = false, bool saveChanges = true)
        {

            await Task.Run(async () =>
            {
                await methodEvaluator.ValidateBusinessEntitySourceIdentifier(businessEntity, EditModes.Modify);
                // Thumbnails are rebuilt before saving so the compressed images are written in the
                // same update as their source files.
                LoadThumbnailProperties(businessEntity);
                if (saveChanges) silverBc.Update(businessEntity, updateChildren: false, suppressValidation: false);
                // Errors is replaced with the controller's errors, so UpdateSbeWithResultAsync and
                // other callers see the outcome of this save.
                Errors = silverBc.Errors;
                if (!suppressNotification && Errors.Count == 0) { _userService.SetNotification(new Notification() { Message = businessEntity.Configuration.Name + " Updated!", TypeOfNotification = INotification.NotificationType.Success }); }
                if (!suppressWarningNotification)
                {
                    // NotifyError does nothing for an empty list, so calling it unconditionally is
                    // harmless after a successful save.
                    this.NotifyError(silverBc.Errors);
                }
            });
        }

        /// <summary>
        /// Same pipeline as the update path, but it validates the source identifier in
        /// EditModes.New and calls Create instead of Update.
        /// </summary>
        public async Task InsertSbeAsync(SilverBusinessController silverBc, IBusinessEntity businessEntity, bool suppressNotification = false, bool suppressWarningNotification = false, bool saveChanges = true)
        {
            await Task.Run(async () =>
            {
                await methodEvaluator.ValidateBusinessEntitySourceIdentifier(businessEntity, EditModes.New);
                LoadThumbnailProperties(businessEntity);
                if (saveChanges) silverBc.Create(businessEntity);
                Errors = silverBc.Errors;
                if (!suppressNotification && Errors.Count == 0){_userService.SetNotification(new Notification() { Message = businessEntity.Configuration.Name + " created!", TypeOfNotification = INotification.NotificationType.Success });}

                    if (!suppressWarningNotification)
                    {
                        this.NotifyError(silverBc.Errors);
                    }
            });
        }

        /// <summary>
        /// Raises one Failed notification per error message, so three errors give three separate
        /// notifications. An empty list raises none.
        /// </summary>
        private void NotifyError(Errors errors)
        {
            if (errors.Count > 0)
            {
                foreach (var error in errors)
                {
                    _userService.SetNotification(new Notification() { Message = error.Message, TypeOfNotification = INotification.NotificationType.Failed });
                }
            }
        }

        /// <summary>
        /// Replaces every $$Name$$ placeholder with the value of the row column of that name. The
        /// lazy pattern treats "$$First$$ $$Last$$" as two placeholders rather than one.
        /// </summary>
        public string CalculateDisplayData(string calculateText, DataRow row)
        {
            return Regex.Replace(calculateText, @"\$\$(.*?)\$\$", match =>
            {
                // Strips every '$' from the match, so "$$Name$$" becomes "Name".
                string strippedValue = match.Value.Replace("$", "");
                // Column lookup uses the DataColumnCollection Contains rules. A DBNull value
                // becomes an empty string.
                if (row.Table.Columns.Contains(strippedValue))
                {
                    return row[strippedValue].ToString();
                }
                else
                {
                    // Placeholders for unknown columns are left in the output unchanged, dollar
                    // signs included.
                    return match.Value;
                }
            });

        }

        /// <summary>
        /// Regenerates each thumbnail property from its source file. The source is the property
        /// whose MappingPropertyName equals the thumbnail's DataStorage, and its bytes are
        /// compressed to the thumbnail's MaxWidth, MaxHeight and Quality. A missing source property
        /// or a null byte value leaves the thumbnail unchanged.
        /// </summary>
        private void LoadThumbnailProperties(IBusinessEntity businessEntity)
        {
            foreach (BusinessEntityProperty thumbnailProperty in businessEntity.Properties.Where(sbep => sbep.Base.Mapping.InputControl.ControlType == "Thumbnail"))
            {
                var file = businessEntity.Properties.FirstOrDefault(x => x.MappingPropertyName == thumbnailProperty.Base.Mapping.DataStorage);
                if (file != null)
                {
                    byte[] input = (byte[])file.Value;
                    if (input != null)
                    {
                        // The call keeps the original, does not convert to WebP and applies no
                        // positioning.
                        thumbnailProperty.Value = imageCompressor.CompressImage(input, thumbnailProperty.Base.Mapping.InputControl.MaxWidth, thumbnailProperty.Base.Mapping.InputControl.MaxHeight,
                                                                    keepOriginal: true, convertToWebp: false, thumbnailProperty.Base.Mapping.InputControl.Quality,
                                                                    ImageCompressPositioning.None);
                    }
                }
            }
        }
        /// <summary>
        /// Checks whether a value can be converted to a column type named in text, such as "int" or
        /// "nvarchar", matched case-insensitively. It returns true when the conversion succeeds and
        /// false for a null value, a failed conversion or an unknown type name.
        /// </summary>
        private bool ValueIsOfType(object value, string propertyType)
        {
            if (value == null) return false;

            try
            {
                switch (propertyType.ToLower())
                {
                    case "int":
                    case "integer":
                        // A string such as "12" passes, while "12.5" or "x" raises a
                        // FormatException and so returns false.
                        Convert.ToInt32(value);
                        break;
                    case "decimal":
                    case "numeric":
                    case "money":
                        Convert.ToDecimal(value);
                        break;
                    case "float":
                    case "double":
                        Convert.ToDouble(value);
                        break;
                    case "bit":
                    case "boolean":
                        // Convert.ToBoolean on a string accepts only "true" or "false" in any
                        // letter case, so a string "1" returns false.
                        Convert.ToBoolean(value);
                        break;
                    case "datetime":
                    case "smalldatetime":
                        Convert.ToDateTime(value);
                        break;
                    case "uniqueidentifier":
                    case "guid":
                        Guid.Parse(value.ToString());
                        break;
                    case "string":
                    case "nvarchar":
                    case "varchar":
                    case "text":
                        // Any non-null value has a string form, so these text types always return
                        // true.
                        value.ToString();
                        break;
                    default:
                        // The exception is caught below, so an unsupported type name simply
                        // returns false.
                        throw new NotSupportedException($"Unsupported property type: {propertyType}");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the list for one configured sub-controller of the named controller, chosen by Id.
        /// When no Id matches, the result is null.
        /// </summary>
        public async Task<SilverBusinessEntityList> GetSubController(string controllerName, IBusinessEntity be, string subControllerId, string listName = null)
        {
            SilverBusinessController controller = GetController(controllerName, listName);
            var businessSubController = controller.Configuration.SubControllers.FirstOrDefault(x => x.Id == subControllerId);
            return await GetSubController(controller, be, businessSubController);
        }

        /// <summary>
        /// Builds the child list for a parent entity. Runtime constraints act as gates: if any one
        /// fails, there is no list. Data-value constraints become search fields after their values
        /// are type-checked. Invalid values only raise notifications and drop that filter. The list
        /// is then loaded with up to 1000 entities from the first row.
        /// </summary>
        public async Task<SilverBusinessEntityList> GetSubController(SilverBusinessController sbc, IBusinessEntity be, BusinessSubController subController)
        {
            List<SearchFieldModel> subSearchFields = new List<SearchFieldModel>();
            if (subController != null)
            {
                SilverBusinessController SubSilverBc = GetController(subController.BusinessController, subController.BusinessEntityListName);
                // With no Where block or no constraints, the sub-controller list is loaded
                // unfiltered.
                if (subController.Where != null && subController.Where.Constraint.Count > 0)
                {
                    // Evaluate runtime constraints first
                    var runtimeConstraints = subController.Where.Constraint
                        .Where(x => x.PropertyParameter.ParameterType != Models.SilverModels.SilverParameterType.DataValue);
            
                    foreach (var rc in runtimeConstraints)
                    {
                        // Both sides are evaluated against the parent entity and written onto the
                        // constraint objects of the sub-controller configuration itself before the
                        // condition is tested.
                        rc.PropertyValue = valueEvaluatorService.GetParameterValue(rc.PropertyParameter, be);
                        rc.ParamValue = valueEvaluatorService.GetParameterValue(rc.PropertyValueParameter, be);
                        
                        bool validate = valueEvaluatorService.EvaluateCondition(rc);
                        if (!validate)
                        {
                            // A single failing runtime constraint returns null, so no data
                            // constraint is processed and no list is loaded.
                            return null; // Early return if runtime constraint fails
                        }
                    }
            
                    // Process data constraints
                    var dataConstraints = subController.Where.Constraint
                        .Where(x => x.PropertyParameter.ParameterType == Models.SilverModels.SilverParameterType.DataValue);
                    
                    foreach (var dc in dataConstraints)
                    {
                        string op = dc.Operator;
                        // For data constraints, the parameter's Value is the name of a property on
                        // the sub-controller's main entity, not a value.
                        string propertyName = dc.PropertyParameter.Value;
                        string propertyValue = null;
                        
                        // Operators containing "Null", matched case-sensitively, take no
                        // comparison value, so none is evaluated.
                        if(!dc.Operator.Contains("Null"))
                        {
                            propertyValue = valueEvaluatorService.GetParameterValue(dc.PropertyValueParameter, be);
                        }
                        var property = SubSilverBc.MainBusinessEntity.Data.Property(propertyName);
                        // The property's mapped data type decides which values are accepted below.
                        string propertyType = property.Base.Mapping.DataType;
            
                        if (op.ToLower() == "in" || op.ToLower() == "not in")
                        {
                            // Multiple values are separated by '|' and only those convertible to
                            // the property type are kept. For example, "3|x|7" on an int property
                            // keeps "3" and "7".
                            List<string> eligibleValues = propertyValue.Split("|").Where(x => ValueIsOfType(x, propertyType)).ToList();
                            
                            if (eligibleValues.Count > 0)
                            {
                                subSearchFields.Add(new SearchFieldModel() { 
                                    PropertyName = propertyName, 
                                    Value = eligibleValues.ToList(), 
                                    Operator = op 
                                });
                            }
                            else
                            {
                                // When no value survives, the user is notified and this constraint
                                // adds no filter.
                                _userService.SetFailedNotification($"SubController {subController.BusinessController} has no eligable value to for 'IN' operator");
                            }
                        }
                        else
                        {
                            
                            // Null checks are added with only a name and an operator.
                            if(dc.Operator.Contains("Null"))
                            {
                                subSearchFields.Add(new SearchFieldModel() { 
                                    PropertyName = propertyName, 
                                     
                                    Operator = op 
                                });
                            }
                            else if (ValueIsOfType(propertyValue, propertyType))
                            {
                                subSearchFields.Add(new SearchFieldModel() { 
                                    PropertyName = propertyName, 
                                    Value = propertyValue, 
                                    Operator = op 
                                });
                            
                            }
                            else
                            {
                                // A value of the wrong type is reported to the user and its filter
                                // is dropped. The list still loads with the remaining filters.
                                _userService.SetFailedNotification($"Failed filter on {subController.BusinessController}:Value: {propertyValue} is an invalid datatype for {propertyName}, it should be of type {propertyType}");
                            }
                        }
                       
                        propertyValue = null;
                    }
                }

                // startRow stays 0, and the sub-controller's own list name selects which list is
                // loaded.
                return await GetSbelAsync(SubSilverBc, subSearchFields,null,null, take: 1000, businessEntityListName: subController.BusinessEntityListName);
            }
            return null;
        }

        
    }
}
