/*
 * Tests that edit the Demo solution through the editor services and then check that the runtime
 * services read the result. Each test runs inside Edit, which logs in as admin and restores the
 * configuration XML and the JSON file afterwards, even when an assertion fails. Changes are made
 * on edit models, pushed with ApplyChange and written with SaveSolution. The configuration is then
 * reloaded from disk and the entities rebuilt, so the checks read what was saved and not what is
 * in memory. Product and IsLarge set up a table-based controller and a compiled method for the
 * tests that need them. xUnit does not run tests in the GlobalConfiguration collection in parallel
 * with each other, so they never edit the shared solution at the same time.
 */
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.Dashboard.Grid;
using Silver.Models.EditModel;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.BusinessEnitytList;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.SilverBusinessEntity;
using Silver.Models.SilverModels;
using Silver.Models.Template;
using Silver.Services.ActionFlow;
using Silver.Services.EditorServices;
using Xunit;
using static Silver.Core.SilverActionResult;

namespace Silver.Services.Tests;

// Jobs E: the editor's model of the Demo solution, edited through the editor services; the runtime reads the result.
[Collection(nameof(GlobalConfiguration))]
public class EntityEditorTests
{
    /// <summary>
    /// GetRequiredService throws instead of returning null when the service is not registered, so a
    /// wiring fault fails the test at the lookup.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Loads every row of the controller with no search fields, sorted by Name ascending. It
    /// returns their Name values as strings, so tests can compare them to an ordered list like
    /// ["Gadget", "Widget"].
    /// </summary>
    private static async Task<List<string>> Names(IServiceScope scope, string controller) =>
        (await Get<IControllerService>(scope).GetSbelAsync(controller, [], new SortFieldsModel { Name = "Name", Direction = "ascending" }))
        .Select(e => e.Data.Property("Name").ValueToString).ToList();

    // Runs the edits as admin on the Demo solution, then puts its configuration (XML and JSON) back as it was.
    private static async Task Edit(Func<IServiceScope, SilverSolution, Task> edits)
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        // The current solution of the logged-in scope is the one every edit and every restore
        // works on.
        SilverSolution demo = Get<ISolutionService>(scope).GetCurrentSolution();
        // The snapshot is taken before any edit: the whole configuration document as a string,
        // plus the path of the JSON file beside it.
        string xml = demo.ConfigurationManager.ConfigurationFile.OuterXml, json = demo.SolutionFilePath(".json");
        // A null here records that the JSON file did not exist, so the cleanup deletes any file
        // the edits create instead of rewriting it.
        string jsonText = File.Exists(json) ? File.ReadAllText(json) : null;
        try
        {
            // An exception thrown by the edits, such as a failed assertion, still passes through
            // the finally block, so the restore also runs for failing tests.
            await edits(scope, demo);
        }
        finally
        {
            // The in-memory document is reset first, because SaveConfiguration writes whatever the
            // document holds at that moment.
            demo.ConfigurationManager.ConfigurationFile.LoadXml(xml);
            demo.ConfigurationManager.SaveConfiguration();
            // The JSON file is either removed or given its old text back, depending on whether it
            // existed before the edits.
            if (jsonText == null)
            {
                File.Delete(json);
            }
            else
            {
                File.WriteAllText(json, jsonText);
            }
        }
    }

    // The Product table as a base entity (read through the OLE DB catalog), made straight into a controller with its list.
    private static void Product(IServiceScope scope, SilverSolution demo)
    {
        IBaseEntityEditService bases = Get<IBaseEntityEditService>(scope);
        // Single throws if Demo has no OLE DB domain or more than one, so these helpers assume
        // exactly one connection.
        string connection = demo.Configuration.Domains.OleDB.Single().ConnectionString;
        // The arguments are the OLE DB identifier, the base entity name, the table name and the
        // connection string used to read the table's columns.
        bases.CreateBaseEntity(demo, "Demo", "Product", "Product", connection);
        // The edit model is read back after creation so the controller names below are set on the
        // stored base entity.
        BaseEntityEditModel product = bases.GetBaseEntity(demo, "Product");
        // Both names must be set before CreateBusinessController; later tests rely on the list
        // being called ProductList.
        product.ControllerName = "Product";
        product.ControllerListName = "ProductList";
        Assert.Equal(SilverActionsResults.Success, Get<IEditorService>(scope).CreateBusinessController(demo, product, connection).Result);
    }

    [Fact]
    public async Task TheModelLoadsCrossLinkedAndEditsOfEachKindAreSavedReloadedAndReadByTheRuntime()
    {
        await Edit(async (scope, demo) =>
        {
            IEditorService editor = Get<IEditorService>(scope);
            // LoadEntities builds the cross-linked edit models that the assertions below walk in
            // both directions.
            editor.LoadEntities(demo);
            SilverBusinessEntityEditModel sbe = Get<ISilverBusinessEntityEditService>(scope).GetList(demo).Single(x => x.Name == "Order");
            BusinessEntityEditModel order = sbe.BusinessEntity;
            BusinessControllerEditModel controller = sbe.SilverBusinessController;
            // Assert.Same checks reference identity: the controller, its entity and its lists must
            // share single instances, not equal copies.
            Assert.Same(sbe, controller.SilverBusinessEntity);
            Assert.Contains(order, Assert.Single(order.BaseEntities).BusinessEntities);
            Assert.Same(order, Get<IBusinessEntityListEditService>(scope).Get(demo, "OrderList").BusinessEntity);
            // The controller node is read as raw XML, so uiName is checked as an attribute value.
            Assert.Equal("Orders", Get<ISilverControllerEditService>(scope).GetControllerNode(demo, "Order").Attributes["uiName"].Value);

            // One edit of each kind: base entity, business entity (a method hides a property), list, silver business entity, controller.
            BaseEntityEditModel customer = Get<IBaseEntityEditService>(scope).GetBaseEntity(demo, "Customer");
            // Active is the Customer column stored as a flag; turning TreatAsBoolean off is later
            // checked on the runtime mapping.
            customer.Properties.Property.Single(p => p.BaseEntityPropertyName == "Active").TreatAsBoolean = false;
            editor.ApplyChange(demo, customer);
            order.UiName = "Purchase";
            Silver.Models.EditModel.BusinessEntity.Property reference = order.BaseEntity[0].Property.Single(p => p.Name == "Reference");
            // HideFromUI is set to "true" while a method is also attached. The runtime checks
            // below show that only order 1 is hidden, so the method decides per row.
            reference.HideFromUI = "true";
            reference.HideFromUiMethod = IsLarge(scope, demo);
            editor.ApplyChange(demo, order);
            // A new list is created from a bare model that holds only its name and entity. The
            // next line then makes it the main list.
            editor.ApplyChange(demo, new BusinessEntityListEditModel { Name = "OrderArchive", BusinessEntityName = "Order" });
            sbe.MainList.BusinessEntityList.Name = "OrderArchive";
            controller.SubControllers.Add(new SubController { Id = "Buyer", BusinessController = "Customer" });
            editor.ApplyChange(demo, (BaseEditModel)controller);
            // Save, reload the file from ConfigurationPath, then rebuild the entities; without the
            // reload the checks would read the edited in-memory document.
            editor.SaveSolution(demo);
            demo.ConfigurationManager.ConfigurationFile.Load(demo.ConfigurationManager.ConfigurationPath);
            editor.ReloadEntities(demo);

            // The new UiName is checked twice: on the edit model after the reload, and on the
            // runtime entity configuration below.
            Assert.Equal("Purchase", Get<IBusinessEntityEditService>(scope).Get(demo, "Order").UiName);
            IControllerService controllers = Get<IControllerService>(scope);
            SilverBusinessController orders = controllers.GetController("Order");
            Assert.Equal("Purchase", orders.MainBusinessEntity.Data.Configuration.UiName);
            Assert.Equal("OrderArchive", orders.Configuration.MainListConfiguration.Name);
            Assert.Equal("Customer", Assert.Single(orders.Configuration.SubControllers).BusinessController);
            // The base mapping of the runtime Customer entity must reflect the TreatAsBoolean edit
            // made on the base entity.
            Assert.False(controllers.GetController("Customer").MainBusinessEntity.Data.Property("Active").Base.Mapping.TreatAsBoolean);
            // Order 1 is 120.5, order 2 is 80: the method hides the reference of orders over 100; orders still may not be deleted.
            IBusinessEntity large = (await controllers.GetSbeAsync(orders, "f1000000-0000-0000-0000-000000000001")).Data;
            Assert.True(large.Property("Reference").HideFromUI);
            Assert.False((await controllers.GetSbeAsync(orders, "f1000000-0000-0000-0000-000000000002")).Data.Property("Reference").HideFromUI);
            Assert.False(await Get<IMethodEvaluator>(scope).EvaluateDelete(orders, large));

            // The show/hide pair the editor generates for a boolean property.
            List<Method> methods = Get<IBusinessEntityEditService>(scope).GenerateTrueBooleanMethod("Customer", "IsActive", "IsInactive", "Active");
            // Each method's first pre-validation names the rule and the value that triggers it:
            // IsActive checks AlreadyActive against True and IsInactive checks NotActive against
            // False.
            Assert.Equal(["IsActive AlreadyActive True", "IsInactive NotActive False"], methods.Select(m =>
                $"{m.Name} {m.PreValidation.Validations.Validation[0].Name} {m.PreValidation.Validations.Validation[0].Parameters.Parameter[0].Value}"));
            // Both methods take the one property Customer.Active, run as a GUI pre-validation that
            // hides the button, and address the property as BusinessEntity:Customer.Active.
            Assert.All(methods, m => Assert.Equal(("Customer.Active", "GUI", "Hide", "BusinessEntity:Customer.Active"), (m.Parameters.Parameter.Single().PropertyName,
                m.PreValidation.Type, m.PreValidation.Validations.Validation[0].ButtonState, m.PreValidation.Validations.Validation[0].Parameters.Parameter[0].Name)));
        });
    }

    [Fact]
    public async Task SavedDefinitionsKeepWhatTheEditModelsDoNotName()
    {
        await Edit(async (scope, demo) =>
        {
            IEditorService editor = Get<IEditorService>(scope);
            editor.LoadEntities(demo);
            SilverBusinessEntityEditModel sbe = Get<ISilverBusinessEntityEditService>(scope).GetList(demo).Single(x => x.Name == "Customer");
            // Customer's controller (with its silver business entity), business entity and base entity, changed and written as the editor writes them.
            foreach (BaseEditModel model in new BaseEditModel[] { sbe.SilverBusinessController, sbe.BusinessEntity, sbe.BusinessEntity.BaseEntities.Single() })
            {
                // Each model is flagged as changed without any real edit. What gets written is the
                // editor's own serialisation of an unchanged definition, and the checks below show
                // nothing it does not model was lost.
                model.ChangeTracker.IsChanged = true;
                editor.ApplyChange(demo, model);
            }
            editor.SaveSolution(demo);
            demo.ConfigurationManager.ConfigurationFile.Load(demo.ConfigurationManager.ConfigurationPath);
            editor.ReloadEntities(demo);

            // Display text, extended method, sub-controller with its Where, search defaults (on a boolean) and the default value still work.
            IControllerService controllers = Get<IControllerService>(scope);
            // Customer key "1" is the Acme row that the following checks use.
            Silver.BusinessEntities.SilverBusinessEntity acme = await controllers.GetSbeAsync("Customer", "1");
            Assert.Equal("Acme", acme.Data.DisplayText);
            // Order() sorts the references, so the check does not depend on the order in which the
            // sub-controller returns rows.
            Assert.Equal(["A-1", "A-2"], (await controllers.GetSubController("Customer", acme.Data, "Orders")).Select(o => o.Data.Property("Reference").ValueToString).Order());
            Assert.Equal("Acme is deactivated.", controllers.ExecuteExtendedMethod("Deactivate", acme, true).MainMessage);
            // The boolean default is stored as 1, and City comes first, so the list order of the
            // saved search defaults matters here.
            Assert.Equal(["City EQ Utrecht", "Active EQ 1"], Get<ISearchService>(scope).GetControllerDefaultSearchFields("Customer").Select(f => $"{f.PropertyName} {f.Operator} {f.Value}"));
            // A new, unsaved Customer gets Amsterdam from the configured default value of City.
            Assert.Equal("Amsterdam", (await controllers.GetNewSbe("Customer")).Data.Property("City").Value);
        });
    }

    // The method IsLarge (is x over 100?) saved into the solution, called with the order's amount.
    private static MethodCallerAction IsLarge(IServiceScope scope, SilverSolution demo)
    {
        // The flow is read from the Data/flows folder under the test output directory and compiled
        // into a single action.
        IAction method = Get<IActionFlowCompiler>(scope).Compile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", "bool-method.yaml"))).Action;
        SolutionConfigurations configurations = Get<ISolutionService>(scope).GetSolutionConfigurations(demo);
        // The action is saved into the solution before the caller is built, since the caller
        // refers to it only by ActionId.
        configurations.Actions.Add(method);
        Get<ISolutionService>(scope).SaveSolutionConfigurations(demo, configurations);
        MethodCallerAction caller = new() { MethodId = method.ActionId, IsActive = true };
        // Parameter x is a Number bound to a dynamic variable that resolves to the Amount of the
        // order being shown.
        caller.RequiredParameters.Add(new ActionVariableDynamicMeta { Name = "x", Type = ActionVariableTypes.Number,
            Parameter = new SilverParameter { Value = "$$Local:Order.Properties.Amount$$", ParameterType = SilverParameterType.DynamicVariable } });
        return caller;
    }

    [Fact]
    public async Task BaseEntitiesComeFromATableOrFromScratchAndArePromotedToControllers()
    {
        await Edit(async (scope, demo) =>
        {
            IEditorService editor = Get<IEditorService>(scope);
            IBaseEntityEditService bases = Get<IBaseEntityEditService>(scope);
            Product(scope, demo);
            BaseEntityEditModel product = bases.GetBaseEntity(demo, "Product");
            // The four columns come from the table with their mapped types; only ProductId is
            // flagged as primary key.
            Assert.Equal(["ProductId int True", "Name string False", "Price float False", "Discontinued boolean False"],
                product.Properties.Property.Select(p => $"{p.BaseEntityPropertyName} {p.DataType} {p.PrimaryKey}"));
            // DbColumnInfo keeps the raw database type of the Name column, nvarchar, alongside the
            // mapped string type.
            Assert.Equal("nvarchar", product.Properties.Property[1].DbColumnInfo.DATA_TYPE);
            // The list is named after ControllerListName as set in Product.
            Assert.Equal("ProductList", Assert.Single(Get<IBusinessEntityListEditService>(scope).GetByBusinessEntityName(demo, "Product")).Name);

            // This base entity is made without reading the table: the domain only names the OLE DB
            // identifier and the table, and each property is added by hand.
            bases.AddNewBaseEntity(demo, "Supplier", new Silver.Models.EditModel.Domain { OleDB = new OleDB { OleDBIdentifier = "Demo", DataTableName = "Supplier" } });
            BaseEntityEditModel supplier = bases.GetBaseEntity(demo, "Supplier");
            bases.AddNewProperty(demo, supplier, "Name", "string");
            editor.ApplyChange(demo, supplier);
            // Promotion names the new list after the entity with a _List suffix, as the next check
            // shows.
            Assert.Equal(SilverActionsResults.Success, editor.PromoteBaseToBusinessEntity(demo, supplier, "Supplier").Result);
            Assert.Equal("Supplier_List", Assert.Single(Get<IBusinessEntityListEditService>(scope).GetByBusinessEntityName(demo, "Supplier")).Name);
            BusinessEntityEditModel supplierEntity = Get<IBusinessEntityEditService>(scope).Get(demo, "Supplier");
            Assert.Equal(SilverActionsResults.Success, editor.PromoteBusinessEntityToBusinessController(demo, supplierEntity, "Supplier").Result);
            // The runtime reads both new controllers only after the solution is saved.
            editor.SaveSolution(demo);
            Assert.Equal(["Gadget", "Widget"], await Names(scope, "Product"));
            Assert.Equal(["Acme Supplies"], await Names(scope, "Supplier"));

            // Mistakes: a table that is not there, a business entity or controller name already taken.
            bases.CreateBaseEntity(demo, "Demo", "Nothing", "Nothing", demo.Configuration.Domains.OleDB.Single().ConnectionString);
            // A missing table is reported in the Errors of the base entity service rather than
            // thrown.
            Assert.Equal("Table Nothing was not found in Demo.", Assert.Single(bases.Errors).Message);
            // The failed creation leaves no base entity named Nothing behind.
            Assert.Null(bases.GetBaseEntityList(demo).FirstOrDefault(x => x.Name == "Nothing"));
            // A second promotion under the name Supplier fails because that name is taken.
            Assert.Equal(SilverActionsResults.Failed, editor.PromoteBaseToBusinessEntity(demo, supplier, "Supplier").Result);
            using IServiceScope fresh = SampleApplication.CreateScope();
            // This editor is resolved from a separate scope; promoting to the name Product fails
            // because Product() already made that controller.
            Assert.Equal(SilverActionsResults.Failed, Get<IEditorService>(fresh).PromoteBusinessEntityToBusinessController(demo, supplierEntity, "Product").Result);
        });
    }

    [Fact]
    public async Task ABusinessEntityIsClonedWithItsControllerCardsAndLayoutsDuplicatedAndDeleted()
    {
        await Edit(async (scope, demo) =>
        {
            Product(scope, demo);
            IEditorService editor = Get<IEditorService>(scope);
            IBusinessEntityEditService entities = Get<IBusinessEntityEditService>(scope);
            ISolutionService solutions = Get<ISolutionService>(scope);
            SolutionConfigurations configurations = solutions.GetSolutionConfigurations(demo);
            // The card's HTML names Product in a dynamic variable, which the clone is expected to
            // rewrite for the new entity.
            configurations.BusinessEntityCards.Add(new BeCard { Id = "card", Name = "Tile", BusinessEntity = "Product", HtmlContent = "<b>$$Local:Product.Properties.Name$$</b>" });
            configurations.BusinessEntityGridLayouts.Add(new GridLayoutModel { Id = "grid", LayoutName = "Details", BusinessEntity = "Product",
                LayoutItems = { new GridBusinessEntityItem { Title = "$$Local:Product.Properties.Name$$", TemplateId = "card" } } });
            solutions.SaveSolutionConfigurations(demo, configurations);
            BusinessEntityEditModel product = entities.Get(demo, "Product");
            product.CardTemplate = "card";
            editor.ApplyChange(demo, product);
            BusinessControllerEditModel controller = Get<ISilverControllerEditService>(scope).GetController(demo, "Product");
            controller.SilverBusinessEntities.SilverBusinessEntity.DetailsPageLayout = "grid";
            editor.ApplyChange(demo, controller);

            // IncludeController clones the controller too; its lists, cards and layouts are
            // checked below.
            editor.CloneBusinessEntity(demo, product, new CloneBusinessEntityInput { BusinessEntityName = "Item", IncludeController = true });
            configurations = solutions.GetSolutionConfigurations(demo);
            BeCard card = configurations.BusinessEntityCards.Single(c => c.BusinessEntity == "Item");
            // Cloned names take the form new entity, underscore, old name, then _Cloned: Tile
            // becomes Item_Tile_Cloned. Product in the content becomes Item.
            Assert.Equal(("Item_Tile_Cloned", "<b>$$Local:Item.Properties.Name$$</b>"), (card.Name, card.HtmlContent));
            GridLayoutModel grid = configurations.BusinessEntityGridLayouts.Single(g => g.BusinessEntity == "Item");
            Assert.Equal(("Item_Details_Cloned", "$$Local:Item.Properties.Name$$"), (grid.LayoutName, grid.LayoutItems[0].Title));
            // The cloned grid item and the cloned entity both point at the cloned card, not at the
            // original.
            Assert.Equal(card.Id, ((GridBusinessEntityItem)grid.LayoutItems[0]).TemplateId);
            Assert.Equal(card.Id, entities.Get(demo, "Item").CardTemplate);
            Assert.Equal(grid.Id, Get<ISilverControllerEditService>(scope).GetController(demo, "Item").SilverBusinessEntities.SilverBusinessEntity.DetailsPageLayout);
            // The cloned list is named Item_ProductList, next to the original ProductList.
            Assert.Equal(["Item_ProductList", "ProductList"], Get<IBusinessEntityListEditService>(scope).GetList(demo).Select(l => l.Name).Where(n => n.EndsWith("ProductList")).Order());
            // The clone reads the same table, so it returns the same rows as Product.
            Assert.Equal(["Gadget", "Widget"], await Names(scope, "Item"));

            // Duplicates get the next free name; one is promoted once it has a list, the other deleted.
            Assert.True(entities.Duplicate(demo, product));
            Assert.True(entities.Duplicate(demo, product));
            // Promotion needs a list on the entity; the reason is reported through
            // IConfigurationMaintenance rather than thrown.
            Assert.False(entities.PromoteToController(demo, "Product_1", "Product1"));
            Assert.EndsWith("does not have any configured BusinessEntityLists, promotion not possible", Assert.Single(Get<IConfigurationMaintenance>(scope).Errors).Message);
            editor.ApplyChange(demo, new BusinessEntityListEditModel { Name = "Product1List", BusinessEntityName = "Product_1" });
            Assert.True(entities.PromoteToController(demo, "Product_1", "Product1"));
            Assert.Equal(["Gadget", "Widget"], await Names(scope, "Product1"));
            // A second Delete of the same name returns false, and Duplicate of an entity that is
            // not in the solution returns false too.
            Assert.True(entities.Delete(demo, "Product_2"));
            Assert.Null(entities.Get(demo, "Product_2"));
            Assert.False(entities.Delete(demo, "Product_2"));
            Assert.False(entities.Duplicate(demo, new BusinessEntityEditModel { Name = "Nothing" }));
        });
    }
}
