/*
 * Walks a solution's component graph to collect everything a chosen component depends on, then
 * turns that tree into SQL creation and data scripts. GetDependencies resets the shared References
 * list, calls the recursive GetSubDependencies to build a tree of SilverDependencyEditModel nodes,
 * and hands that tree to a DependencySqlGenerator whose scripts are kept in DependencyScripts.
 * GetSqlScript and GetDataScript only read those stored scripts, so they need GetDependencies to
 * have run first. References serves as the visited set for the whole walk: a recorded Id is not
 * expanded again, so shared or circular references are neither repeated nor followed without end.
 * The injected edit and solution services turn the names and Ids stored in one component into the
 * components they point to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using Silver.Application;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.Dashboard.Grid;
using Silver.Models.DataManager;
using Silver.Models.EditModel;
using Silver.Models.EditModel.BusinessEnitytList;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.Lookup;
using Silver.Models.EditModel.SilverBusinessEntity;
using Silver.Models.EditModel.Solution;
using Silver.Models.Template;
using Silver.Services.EditorServices;
using Silver.Configuration;
using Silver.Security;
using Silver.Services.EditorServices.Customization;

namespace Silver.Services
{
    /// <summary>
    /// Per-walk state lives in References and DependencyScripts, so two walks run on one instance
    /// at the same time would mix their visited Ids and scripts.
    /// </summary>
    public class EntityDependencyService : IEntityDependencyService
    {
        /// <summary>
        /// Services that resolve the names and Ids stored inside one component into the full
        /// components they refer to during the walk.
        /// </summary>
        private readonly IBaseEntityEditService baseEntityEditService;
        private readonly IBusinessEntityEditService businessEntityEditService;
        private readonly ISilverControllerEditService silverControllerEditService;
        private readonly IBasementCallEditService basementCallEditService;
        private readonly IBusinessEntityListEditService businessEntityListEditService;
        private readonly ISilverBusinessEntityEditService silverBusinessEntityEditService;
        private readonly ILookupEditService lookupEditService;
        private readonly ISolutionService solutionService;
        private readonly IActionService actionService;

        /// <summary>
        /// Only stores the injected services; no lookups happen until GetDependencies or
        /// GetSubDependencies is called.
        /// </summary>
        public EntityDependencyService(IBaseEntityEditService baseEntityEditService,
            IBusinessEntityEditService businessEntityEditService,
            ISilverControllerEditService silverControllerEditService,
            IBasementCallEditService basementCallEditService,
            IBusinessEntityListEditService businessEntityListEditService,
            ISilverBusinessEntityEditService silverBusinessEntityEditService,
            ILookupEditService lookupEditService,
            ISolutionService solutionService,
            IActionService actionService
             )
        {
            this.baseEntityEditService = baseEntityEditService;
            this.businessEntityEditService = businessEntityEditService;
            this.silverControllerEditService = silverControllerEditService;
            this.basementCallEditService = basementCallEditService;
            this.businessEntityListEditService = businessEntityListEditService;
            this.silverBusinessEntityEditService = silverBusinessEntityEditService;
            this.lookupEditService = lookupEditService;
            this.solutionService = solutionService;
            this.actionService = actionService;

        }
        /// <summary>
        /// Ids already expanded in the current walk; any Id found here is skipped when met again.
        /// GetDependencies sets a fresh list and GetSubDependencies creates one on demand, so it is
        /// null only before either has run.
        /// </summary>
        public List<string> References { get; private set; } = null!;
        /// <summary>
        /// Scripts from the last GetDependencies call; it stays null before that, and GetSqlScript
        /// or GetDataScript would then throw on the null source passed to Where.
        /// </summary>
        public List<DependencyScript> DependencyScripts { get; set; } = null!;

        public Action<string>? OnExtendedBusinessEntitySelection { get; set; }

        /// <summary>
        /// Builds the dependency tree for one component and then the scripts for that tree.
        /// includeData reaches the top-level GetSubDependencies call and the script generator,
        /// which decides whether data scripts are produced.
        /// </summary>
        public SilverDependencyEditModel GetDependencies(SilverSolution solution, BaseComponentEditModel baseComponentModel,
            bool includeData = false)
        {
            // Starting from an empty list makes each call a fresh walk; Ids left from an earlier
            // call would otherwise hide components from this tree.
            References = new List<string>();
            SilverDependencyEditModel dependencies = GetSubDependencies(solution, baseComponentModel, includeData);
            // The connection string of the first OleDB domain is stored encrypted and is decrypted
            // with a key derived from the configuration ID before the generator gets it. The
            // configuration needs at least one OleDB domain, as the FirstOrDefault result is used
            // without a null check.
            DependencySqlGenerator dependencySqlGenerator = new(new Decryptor(SecurityUtils.GenerateKey(solution.Configuration.ID, 1)).Decrypt(solution.Configuration.Domains.OleDB.FirstOrDefault()!.ConnectionString));
            dependencySqlGenerator.GenerateDependencyScripts(dependencies, includeData);
            // Kept on the service so GetSqlScript and GetDataScript can read the result later.
            DependencyScripts = dependencySqlGenerator.DependencyScripts;
            return dependencies;
        }

        /// <summary>
        /// Joins the creation scripts into one text, each followed by a blank line. Only USER_TABLE
        /// and VIEW entries are included; any other ScriptType is left out.
        /// </summary>
        public string GetSqlScript()
        {
            StringBuilder sb = new StringBuilder();
            // Tables go first, in the order the generator produced them, so that views created
            // later can refer to them.
            foreach (DependencyScript script in DependencyScripts.Where(x => x.ScriptType == "USER_TABLE"))
            { // user tables need to placed first before anything else
                sb.AppendLine(script.Script);
                sb.AppendLine("");
            }
            // Views are sorted by Order, e.g. views with Order 2, 0, 1 come out as 0, 1, 2 after
            // every table; OrderBy is stable, so views sharing an Order keep their list order.
            IEnumerable<DependencyScript> dependencyScripts = DependencyScripts.OrderBy(x => x.Order).Where(x => x.ScriptType == "VIEW"); // and views need to be last
            foreach (DependencyScript script in dependencyScripts)
            {
                sb.AppendLine(script.Script);
                sb.AppendLine("");
            }

            return sb.ToString();
        }


        /// <summary>
        /// Collects the DataScript of each USER_TABLE entry in list order, separated by blank
        /// lines; views are not included.
        /// </summary>
        public string GetDataScript()
        {
            StringBuilder sb = new StringBuilder();
            foreach (DependencyScript script in DependencyScripts.Where(x => x.ScriptType == "USER_TABLE"))
            {
                sb.AppendLine(script.DataScript);
                sb.AppendLine("");
            }


            return sb.ToString();
        }

        /// <summary>
        /// Builds one node for baseEditModel and, by recursion, child nodes for what it references.
        /// The switch takes the first case whose type matches the runtime type; types with no case
        /// reach default and return a node with only Model and Description set. description records
        /// why a child was reached, such as "SubController" or "DashboardLayout".
        /// </summary>
        public SilverDependencyEditModel GetSubDependencies(SilverSolution solution, BaseComponentEditModel baseEditModel, bool includeData = false, string? description = null)
        {
            SilverDependencyEditModel container = new SilverDependencyEditModel();
            container.Model = baseEditModel;
            container.Description = description;
            // An existing list is kept so nested calls share one visited set; a new list is made
            // only when this is called directly before GetDependencies.
            References ??= new List<string>();
            switch (baseEditModel)
            {

                case BusinessControllerEditModel businessController:
                    {
                        container.Name = businessController.Name;
                        container.Type = "BusinessController";
                        // The controller records its own Id first, so a sub-controller or entity
                        // action that points back to it is not expanded a second time.
                        if (!References.Contains(businessController.Id))
                        {
                            References.Add(businessController.Id);
                        }
                        // ----------------------------------
                        //  Business Entity
                        //  ----------------------------------
                        SilverDependencyEditModel silverBusinessEntityDependencies = GetSubDependencies(solution, businessController.SilverBusinessEntity, false);
                        // The silver business entity node is always added here; de-duplication
                        // happens one level down, on the business entity it wraps.
                        container.Dependencies.Add(silverBusinessEntityDependencies);
                        // ----------------------------------           
                        //  SubControllers
                        //  ----------------------------------
                        foreach (SubController subController in businessController.SubControllers)
                        {
                            // The visibility method node goes under this controller's node,
                            // because HandleMethodCaller adds to the container of the call it runs
                            // in.
                            HandleMethodCaller(subController.VisibilityMethodAction, "VisibilityMethodAction");
                            // Sub-controllers are stored by name and loaded here; the recursive
                            // call records the Id, so a controller used as a sub-controller twice
                            // appears only once.
                            BusinessControllerEditModel subControllerModel = silverControllerEditService.GetController(solution, subController.BusinessController);
                            if (!References.Contains(subControllerModel.Id))
                            {
                                SilverDependencyEditModel subControllerDependencies = GetSubDependencies(solution, subControllerModel, false, "SubController");
                                container.Dependencies.Add(subControllerDependencies);
                            }
                        }

                        // ----------------------------------           
                        //  User Actions
                        //  ----------------------------------                      
                        List<UserAction> actions = actionService.GetUserActions(solution, businessController.Name);
                        // User actions are found by controller name. Neither this loop nor the
                        // UserAction case adds ActionId to References, so the check skips only
                        // actions whose Id was recorded another way, such as through
                        // HandleMethodCaller.
                        foreach (UserAction action in actions)
                        {
                            if (!References.Contains(action.ActionId))
                            {
                                SilverDependencyEditModel usrActionSubDependencyModel = GetSubDependencies(solution, action);
                                container.Dependencies.Add(usrActionSubDependencyModel);
                            }
                        }

                        // The detail-page layout Id is resolved to a grid layout; any
                        // method-sourced layout items add method nodes under this controller's
                        // node.
                        HandleDashboard(businessController.SilverBusinessEntities.SilverBusinessEntity.DetailsPageLayout, "DashboardLayout");
                        // Kanban is optional; without it no card lookup is made.
                        if (businessController.Kanban != null)
                        {
                            HandleCardTemplate(businessController.Kanban.CardTemplate, "Kanban Card");
                        }
                        break;
                    }

                // The silver entity does not record its own Id, so reaching it twice gives two
                // nodes, while the business entity it names is recorded before recursing and
                // appears only under the first.
                case SilverBusinessEntityEditModel silverBusinessEntity:
                    {
                        container.Name = silverBusinessEntity.Name;
                        container.Type = "SilverBusinessEntity";
                        var businessEntity = businessEntityEditService.Get(solution, silverBusinessEntity.BusinessEntityName);
                        if (!References.Contains(businessEntity.Id))
                        {
                            References.Add(businessEntity.Id);
                            SilverDependencyEditModel entityDependency = GetSubDependencies(solution, businessEntity);
                            container.Dependencies.Add(entityDependency);
                        }

                        // LinkedLists may be null and is then skipped. Each linked list name is
                        // loaded as a business entity, and after recursion its Type is overwritten
                        // from "BusinessEntity" to "Linked List".
                        if (silverBusinessEntity.LinkedLists != null)
                        {
                            foreach (BusinessEntityList? list in silverBusinessEntity.LinkedLists?.BusinessEntityList!)
                            {
                                BusinessEntityEditModel linkedList = businessEntityEditService.Get(solution, list.Name);
                                if (!References.Contains(linkedList.Id))
                                {
                                    References.Add(linkedList.Id);
                                    SilverDependencyEditModel entityDependency = GetSubDependencies(solution, linkedList);
                                    entityDependency.Type = "Linked List";
                                    container.Dependencies.Add(entityDependency);
                                }
                            }
                        }
                        break;
                    }

                // Gathers, in this order, the lists showing the entity, its card, security and
                // property methods, then its base entities. The order decides which parent owns a
                // shared node, e.g. a method used both by a security rule and by a base entity's
                // action appears only under the first one visited.
                case BusinessEntityEditModel businessEntity:
                    {
                        // ----------------------------------           
                        //  Used By Lists
                        //  ----------------------------------
                        var cardTemplateId = businessEntity.CardTemplate;
                        container.Name = businessEntity.Name;
                        container.Type = "BusinessEntity";
                        // Each list found by entity name is recorded before recursing, so a list
                        // shared with another entity shows once.
                        List<BusinessEntityListEditModel> lists = businessEntityListEditService.GetByBusinessEntityName(solution, businessEntity.Name);
                        foreach (BusinessEntityListEditModel list in lists)
                        {
                            if (!References.Contains(list.Id))
                            {
                                References.Add(list.Id);
                                SilverDependencyEditModel listDependency = GetSubDependencies(solution, list);
                                container.Dependencies.Add(listDependency);
                            }
                        }

                        if (businessEntity.CardTemplate != null)
                        {
                            HandleCardTemplate(businessEntity.CardTemplate, "Single Page Card");
                        }

                        // Each security method that is set becomes a child labelled with its kind;
                        // null callers are skipped inside HandleMethodCaller.
                        HandleMethodCaller(businessEntity.Security.CreateMethod, "CreateMethod");
                        HandleMethodCaller(businessEntity.Security.DeleteMethod, "DeleteMethod");
                        HandleMethodCaller(businessEntity.Security.RetrieveMethod, "RetrieveMethod");
                        HandleMethodCaller(businessEntity.Security.UpdateMethod, "UpdateMethod");

                        // Every property of every base entity is scanned for rule methods; a
                        // method used by several properties becomes one node, labelled by the
                        // first setting where it was met.
                        foreach (BaseEntity baseEntity in businessEntity.BaseEntity)
                        {
                            foreach (var property in baseEntity.Property)
                            {
                                HandleMethodCaller(property.HideFromUiMethod, "HideFromUiMethod");
                                HandleMethodCaller(property.Label.AlwaysShowHeaderMethod, "AlwaysShowHeaderMethod");
                                HandleMethodCaller(property.Input.ReadOnlyMethod, "ReadOnlyMethod");
                                HandleMethodCaller(property.List.ListColumnFieldMethod, "ListColumnFieldMethod");
                                HandleMethodCaller(property.Search.SearchFieldMethod, "SearchFieldMethod");
                                HandleMethodCaller(property.Validators.RequiredFieldMethod, "RequiredFieldMethod");
                                HandleMethodCaller(property.Validators.ServerValidationMethod, "ServerValidationMethod");
                                HandleMethodCaller(property.Source.IdentifierMethod, "IdentifierMethod");
                                HandleMethodCaller(property.Source.DefaultValueMethod, "DefaultValueMethod");

                            }
                        }
                        // Each base entity model is recorded before recursing, so its business
                        // object and lookups are gathered once per walk.
                        foreach(BaseEntityEditModel baseEntity in businessEntity.BaseEntities)
                        {
                            if(!References.Contains(baseEntity.Id))
                            {
                                References.Add(baseEntity.Id);
                                SilverDependencyEditModel baseEntityDependency = GetSubDependencies(solution, baseEntity);
                                container.Dependencies.Add(baseEntityDependency);
                            }

                        }

                        // cards
                        if (businessEntity.CardTemplate != null && businessEntity.CardTemplate.Any())
                        {
                            SolutionConfigurations solutionConfigurations = solutionService.GetSolutionConfigurations(solution);
                            BeCard? card = solutionConfigurations.BusinessEntityCards.FirstOrDefault(
                                x => x.Id == businessEntity.CardTemplate);
                            if (card != null && !References.Contains(card.Id))
                            {
                                References.Add(card.Id);
                                SilverDependencyEditModel cardDependency = GetSubDependencies(solution, card);
                                container.Dependencies.Add(cardDependency);

                            }

                        }

                        break;
                    }

                case BaseEntityEditModel baseEntity:
                    {
                        container.Name = baseEntity.Name;
                        container.Type = "BaseEntity";

                        // The business object model is built from the base entity's object name,
                        // version and domain rather than loaded through a service.
                        BusinessObjectEditModel businessObject = new()
                        {
                            Name = baseEntity.BusinessObjectName,
                            Version = baseEntity.Version,
                            _Domain = baseEntity._Domain
                        };
                        if (!References.Contains(businessObject.Id))
                        {
                            References.Add(businessObject.Id);
                            SilverDependencyEditModel businessObjectDependency = GetSubDependencies(solution, businessObject);
                            container.Dependencies.Add(businessObjectDependency);
                        }

                        // Lookups named by a property's label and by its input are gathered in two
                        // passes; null or empty names are filtered out, and a name used in both
                        // places becomes one node through HandleLookup's References check.
                        var properties = baseEntity.Properties.Property.Where(x => x.Label.LookupName != null && x.Label.LookupName.Length > 0);
                        foreach (var property in properties)
                        {
                            HandleLookup(property.Label.LookupName!);
                        }

                        var inputProperties = baseEntity.Properties.Property.Where(x => x.Input.LookupName != null && x.Input.LookupName.Length > 0);
                        foreach (var inputProperty in inputProperties)
                        {
                            HandleLookup(inputProperty.Input.LookupName!);
                        }

                        break;
                    }
                // Lookups, business objects, grids, cards, custom styling, variables and
                // directories only set Name and Type and add no children.
                case LookUpEditModel lookup:
                    {
                        container.Name = lookup.Name;
                        container.Type = "Lookup";
                        break;
                    }
                case BusinessObjectEditModel businessObject:
                    {
                        container.Name = businessObject.Name;
                        container.Type = "BusinessObject";
                        break;
                    }
                // A list node adds its main card as a child when the card Id resolves.
                case BusinessEntityListEditModel businessEntityList:
                    {
                        container.Name = businessEntityList.Name;
                        container.Type = "BusinessEntityList";
                        HandleCardTemplate(businessEntityList.CardTemplate, "Main List Card");
                        break;
                    }

                // Visibility and enable methods and the action's child steps are gathered only
                // while ActionId is absent from References; this case does not add the Id itself.
                case UserAction userAction:
                    {
                        container.Name = userAction.Name;
                        container.Type = "UserAction";
                        if (!References.Contains(userAction.ActionId))
                        {
                            HandleMethodCaller(userAction.VisibilityMethod, "VisibilityMethod");
                            HandleMethodCaller(userAction.EnableMethod, "EnableMethod");
                            HandleMethodAction(userAction);
                        }
                        break;
                    }

                // Event, background and plain method actions gather what their child steps call;
                // their ActionId is recorded by the caller that reached them, such as
                // HandleMethodCaller, not here.
                case EventAction eventAction:
                    {
                        container.Name = eventAction.Name;
                        container.Type = "Event Action";
                        HandleMethodAction(eventAction);
                        break;
                    }

                case BackgroundAction backgroundAction:
                    {
                        container.Name = backgroundAction.Name;
                        container.Type = "Background Action";
                        HandleMethodAction(backgroundAction);
                        break;
                    }

                case MethodAction methodAction:
                    {
                        container.Name = methodAction.Name;
                        container.Type = "MethodAction";
                        HandleMethodAction(methodAction);

                        break;
                    }

                case GridLayoutModel grid:
                    {
                        container.Name = grid.LayoutName;
                        container.Type = "Grid Layout";
                        break;
                    }

                case BeCard card:
                    {
                        container.Name = card.Name;
                        container.Type = "Card";
                        break;
                    }

                case Silver.Models.CustomStyleModels.CustomStylingModel customStyling:
                    {
                        container.Name = customStyling.Name;
                        container.Type = "Custom Styling";
                        break;
                    }

                case SolutionVariable variable:
                    {
                        container.Name = variable.Name;
                        container.Type = "Variable";
                        break;
                    }
                case SolutionDirectory directory:
                    {
                        container.Name = directory.DirectoryName;
                        container.Type = "Directory";
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return container;

            // Scans the action's child steps three times. Method-caller steps become method-action
            // nodes, lookup steps become lookup nodes, and other entity actions name a controller
            // that is loaded and expanded with that name as description. A GetLookupAction that is
            // also an IEntityAction is met in two loops, but HandleLookup's References check adds
            // it once.
            void HandleMethodAction(IAction action)
            {
                IEnumerable<MethodCallerAction> methodCallerActions =
                    action.GetChildrenOfType<MethodCallerAction>();
                foreach (MethodCallerAction method in methodCallerActions)
                {
                    HandleMethodCaller(method);
                }

                var lookupActions = action.GetChildrenOfType<GetLookupAction>();
                foreach (var lookupAction in lookupActions)
                {
                    HandleLookup(lookupAction.TargetName);
                }

                var entityActions = action.GetChildrenOfType<IEntityAction>();
                foreach (var entityAction in entityActions)
                {
                    if (entityAction is GetLookupAction)
                    {
                        HandleLookup(entityAction.TargetName);
                    }
                    else
                    {
                        // The recursive call's BusinessController case records the controller Id,
                        // so a second step targeting the same controller is skipped.
                        var controller = silverControllerEditService.GetController(solution, entityAction.TargetName);
                        if (!References.Contains(controller.Id))
                        {
                            var entityDependency = GetSubDependencies(solution, controller, false, entityAction.TargetName);
                            container.Dependencies.Add(entityDependency);
                        }

                    }
                }


            }

            // Null Ids and Ids with no matching card in the solution configurations add nothing;
            // the configurations are fetched again on every call.
            void HandleCardTemplate(string cardId, string? description = null)
            {
                if (cardId != null)
                {
                    SolutionConfigurations solutionConfigurations = solutionService.GetSolutionConfigurations(solution);
                    BeCard? card = solutionConfigurations.BusinessEntityCards.FirstOrDefault(
                        x => x.Id == cardId);
                    if (card != null)
                    {
                        if (!References.Contains(card.Id))
                        {
                            References.Add(card.Id);
                            SilverDependencyEditModel listCardDependency = GetSubDependencies(solution, card, false, description);
                            container.Dependencies.Add(listCardDependency);

                        }
                    }
                }
            }

            // Resolves a grid layout by Id like cards. Only a newly recorded grid has its
            // GridSourceBaseItem items scanned, and their source methods are added to the caller's
            // container, beside the grid node rather than under it.
            void HandleDashboard(string dashboardId, string? description = null)
            {
                if (dashboardId != null)
                {
                    SolutionConfigurations solutionConfigurations = solutionService.GetSolutionConfigurations(solution);
                    GridLayoutModel? grid = solutionConfigurations.BusinessEntityGridLayouts.FirstOrDefault(
                            x => x.Id == dashboardId);
                    if (grid != null)
                    {
                        if (!References.Contains(grid.Id))
                        {
                            References.Add(grid.Id);
                            SilverDependencyEditModel gridDependency = GetSubDependencies(solution, grid, false, description);
                            container.Dependencies.Add(gridDependency);

                            IEnumerable<GridSourceBaseItem> methodBasedGrid 
                                = grid.LayoutItems.OfType<GridSourceBaseItem>();
                            foreach (GridSourceBaseItem gridItem in methodBasedGrid)
                            {
                                HandleMethodCaller(gridItem.SourceMethodAction, "Layout Method");
                            }  
                        }
                    }
                }
            }

            // Resolves a method caller to its method action by MethodId. Both parameters default
            // to null so optional rule-method properties can be passed straight in; a null caller
            // or an unresolved Id adds nothing.
            void HandleMethodCaller(MethodCallerAction? methodCaller = null, string? description = null)
            {
                if (methodCaller != null)
                {
                    var methodAction = actionService.GetMethodAction(solution, methodCaller.MethodId, true);
                    if (methodAction != null)
                    {
                        if (!References.Contains(methodAction.ActionId))
                        {
                            References.Add(methodAction.ActionId);
                            SilverDependencyEditModel methodActionDependency = GetSubDependencies(solution, methodAction, false, description);
                            container.Dependencies.Add(methodActionDependency);
                        }
                    }
                }
            }

            // Loads the whole lookup list on every call and takes the first whose Name matches
            // exactly, case-sensitively; an unknown name adds nothing. No caller here passes
            // description, so lookup nodes carry none.
            void HandleLookup(string lookupName, string? description = null)
            {
                List<LookUpEditModel> lookups = lookupEditService.GetLookups(solution);
                LookUpEditModel? lookup = lookups.FirstOrDefault(x => x.Name == lookupName);
                if (lookup != null)
                {
                    if (!References.Contains(lookup.Id))
                    {
                        References.Add(lookup.Id);
                        SilverDependencyEditModel lookupSpecificationDependency = GetSubDependencies(solution, lookup, false, description);
                        container.Dependencies.Add(lookupSpecificationDependency);
                    }
                }
            }
        }
        string GetObjectType(string connectionString, string objectName)
        {
            // SQL query to get the object type



            DataTable resultTable = new DataTable();

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    using (OleDbCommand command = new OleDbCommand("sp_help", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add("@objname", objectName);

                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                        {
                            adapter.Fill(resultTable);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
                finally
                {
                    connection.Close();
                }
            }

            if (resultTable.Rows.Count > 0)
            {
                return resultTable.Rows[0]["type"].ToString()!;
            }
            else
            {
                return "";
            }
        }
    }
}
