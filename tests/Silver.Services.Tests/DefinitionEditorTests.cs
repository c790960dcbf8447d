/*
 * Drives the editor services against the Demo solution and checks each edit three ways: in the
 * live XML, in the file that SaveSolution writes, and through the runtime controller service.
 * Every test opens a nested Editor with await using. The Editor snapshots the configuration XML
 * when it is created and writes that snapshot back on dispose, so the restore also runs when an
 * assertion throws. Edits follow one order: change a model through an edit service, write it into
 * the document with ApplyChange, then save or query the runtime. Names pulls name attributes in
 * document order, so section order can be asserted.
 */
using System.Data;
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.EditModel.BasementCalls;
using Silver.Models.EditModel.BusinessEnitytList;
using Silver.Models.EditModel.Controller;
using Silver.Services.EditorServices;
using Xunit;
using static Silver.Core.SilverActionResult;

namespace Silver.Services.Tests;

// Jobs E: lists, lookups, controllers, silver business entities and basement calls edited through the editor services
// on the sample solution, saved, and read back by the runtime. Each test puts the solution back as it found it.
[Collection(nameof(GlobalConfiguration))]
public class DefinitionEditorTests
{
    /// <summary>
    /// Session on the Demo solution owned by one test. It holds the scope from an admin login and
    /// the solution that scope's ISolutionService returns. It must be disposed so the snapshot is
    /// written back and the scope released.
    /// </summary>
    private sealed class Editor : IAsyncDisposable
    {
        /// <summary>
        /// Outer XML of the configuration document, captured in the constructor before any test
        /// edit; DisposeAsync reloads it into the same document object.
        /// </summary>
        private readonly string original;

        public IServiceScope Scope { get; private init; }
        public SilverSolution Demo { get; private init; }
        /// <summary>
        /// The live document the solution holds, not a copy. Nodes added or removed through it
        /// change what the editor services and the runtime read next, without ApplyChange.
        /// </summary>
        public XmlDocument Xml => Demo.ConfigurationManager.ConfigurationFile;

        private Editor(IServiceScope scope, SilverSolution demo)
        {
            Scope = scope;
            Demo = demo;
            original = demo.ConfigurationManager.ConfigurationFile.OuterXml;
        }

        /// <summary>
        /// Services later resolved with Get come from this same logged-in scope, so scoped services
        /// share state within one test.
        /// </summary>
        public static async Task<Editor> Open()
        {
            IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
            return new Editor(scope, scope.ServiceProvider.GetRequiredService<ISolutionService>().GetSolution("Demo"));
        }

        /// <summary>
        /// Resolves from the test's scope, so a service resolved twice within a test can be the
        /// same scoped instance.
        /// </summary>
        public T Get<T>() => Scope.ServiceProvider.GetRequiredService<T>();

        public IControllerService Runtime => Get<IControllerService>();

        // Saves the solution through the editor and reads the saved file back.
        public XmlDocument Save()
        {
            Get<IEditorService>().SaveSolution(Demo);
            XmlDocument saved = new();
            // Reading from ConfigurationPath rather than Xml means the assertions check what
            // SaveSolution wrote to disk, not the in-memory document.
            saved.Load(Demo.ConfigurationManager.ConfigurationPath);
            return saved;
        }

        public async ValueTask DisposeAsync()
        {
            // Loading in place keeps the XmlDocument object the solution references. Saving then
            // rewrites the file so the next test starts from the original definitions. The scope
            // is disposed only after SaveSolution, because IEditorService is resolved from it.
            Xml.LoadXml(original);
            Get<IEditorService>().SaveSolution(Demo);
            Scope.Dispose();
            // No asynchronous work is left; the method completes synchronously behind the
            // ValueTask signature.
            await Task.CompletedTask;
        }
    }

    private static List<string> Names(XmlDocument xml, string path) =>
        xml.DocumentElement.SelectNodes(path + "/@name").Cast<XmlNode>().Select(n => n.Value).ToList();

    [Fact]
    public async Task ListsAreAddedForAnEntityReadByTheRuntimeAndDeleted()
    {
        await using Editor editor = await Editor.Open();
        IBusinessEntityListEditService lists = editor.Get<IBusinessEntityListEditService>();
        // Two lists on Customer, each NavigationUrl embedding one property token that the runtime
        // replaces with the row's value.
        foreach ((string name, string url) in new[] { ("CustomerCards", "/card/$$Local:Customer.Properties.CustomerId$$"), ("CustomerCities", "/city/$$Local:Customer.Properties.City$$") })
        {
            BusinessEntityListEditModel list = new() { Name = name, BusinessEntityName = "Customer", NavigationUrl = url };
            lists.Add(editor.Demo, list);
            // Add registers the list with the list service, and ApplyChange writes it into the
            // solution document that Save and the runtime read.
            editor.Get<IEditorService>().ApplyChange(editor.Demo, list);
        }

        // Written after the entity's own list, kept in the saved file, and read by the runtime's list of the controller.
        Assert.Equal(["CustomerList", "CustomerCards", "CustomerCities", "OrderList"], Names(editor.Save(), "BusinessEntityLists/BusinessEntityList").Take(4));
        // Sorted because only the set is checked: the two new lists plus Customer's existing
        // CustomerList.
        Assert.Equal(["CustomerCards", "CustomerCities", "CustomerList"], lists.GetByBusinessEntityName(editor.Demo, "Customer").Select(l => l.Name).Order());
        SilverBusinessEntityList cards = await editor.Runtime.GetSbelAsync("Customer", [], businessEntityListName: "CustomerCards");
        // For Acme the CustomerId token resolves to 1, giving "/card/1"; the City token below
        // gives "/city/Utrecht".
        Assert.Equal("/card/1", cards.First(e => e.Data.Property("Name").ValueToString == "Acme").Data.NavigationUrl);
        SilverBusinessEntityList cities = await editor.Runtime.GetSbelAsync("Customer", [], businessEntityListName: "CustomerCities");
        Assert.Equal("/city/Utrecht", cities.First(e => e.Data.Property("Name").ValueToString == "Acme").Data.NavigationUrl);

        // Delete returns true when a list of that name existed.
        Assert.True(lists.Delete(editor.Demo, "CustomerCards"));
        Assert.True(lists.Delete(editor.Demo, "CustomerCities"));
        Assert.DoesNotContain("CustomerCards", Names(editor.Save(), "BusinessEntityLists/BusinessEntityList"));
        Assert.Equal(["CustomerList"], lists.GetByBusinessEntityName(editor.Demo, "Customer").Select(l => l.Name));
        cards = await editor.Runtime.GetSbelAsync("Customer", [], businessEntityListName: "CustomerCards");
        // Asking the runtime for the deleted list by name still returns rows, but none carries a
        // navigation URL.
        Assert.All(cards, e => Assert.Null(e.Data.NavigationUrl));

        // A second delete of the same name returns false and records exactly one error naming the
        // list.
        Assert.False(lists.Delete(editor.Demo, "CustomerCards"));
        Assert.Equal("BusinessEntityList CustomerCards was not found.", Assert.Single(lists.Errors).Message);
    }

    [Fact]
    public async Task LookupsAreDuplicatedCountedWhereUsedAndDeleted()
    {
        await using Editor editor = await Editor.Open();
        ILookupEditService lookups = editor.Get<ILookupEditService>();
        // Duplicating the same source twice yields Customers_1 and Customers_2. The service lists
        // Customers_2 before Customers_1, while the saved order follows the ApplyChange calls
        // below.
        Assert.True(lookups.Duplicate(editor.Demo, lookups.GetLookup(editor.Demo, "Customers")));
        Assert.True(lookups.Duplicate(editor.Demo, lookups.GetLookup(editor.Demo, "Customers")));
        Assert.Equal(["Customers", "Customers_2", "Customers_1"], lookups.GetLookups(editor.Demo).Select(l => l.Name));
        var byCity = lookups.GetLookup(editor.Demo, "Customers_2");
        // Turning off calculated display data and naming the City column makes Customers_2 show
        // only cities. The two Utrecht customers then give duplicate texts, which are sorted
        // before comparing. Customers_1 keeps the "Name (City)" form.
        byCity.Base.UseCalculatedDisplayData = false;
        byCity.Base.DisplayDataColumnName = "City";
        editor.Get<IEditorService>().ApplyChange(editor.Demo, lookups.GetLookup(editor.Demo, "Customers_1"));
        editor.Get<IEditorService>().ApplyChange(editor.Demo, byCity);

        Assert.Equal(["Customers", "Customers_1", "Customers_2"], Names(editor.Save(), "LookUps/LookUp"));
        Assert.Equal(["Acme (Utrecht)", "Globex (Amsterdam)", "Initech (Utrecht)", "Umbrella (Rotterdam)"],
            (await editor.Runtime.GetLookupComboBox(editor.Demo, "Customers_1")).Select(c => c.Text));
        Assert.Equal(["Amsterdam", "Rotterdam", "Utrecht", "Utrecht"],
            (await editor.Runtime.GetLookupComboBox(editor.Demo, "Customers_2")).Select(c => c.Text).Order());

        // Used where a control names the lookup; a lookup whose name starts the same is not counted.
        foreach ((string property, string control) in new[] { ("CustomerId", "CSSilverDropDownList"), ("Reference", "CSSilverLookUpLabel") })
        {
            // The control type is "<control>:<lookup>". One drop-down and one label on Order's
            // properties are written straight into the live document.
            XmlElement input = editor.Xml.CreateElement("InputControl");
            input.SetAttribute("controlType", control + ":Customers_1");
            editor.Xml.SelectSingleNode($"//BaseEntity[@name='Order']/Properties/Property[@baseEntityPropertyName='{property}']").AppendChild(input);
        }
        // LookupUsedAmount sits on the concrete class, hence the cast. Both references count for
        // Customers_1. Customers counts 0 although "Customers_1" begins with it.
        Assert.Equal(2, ((LookupEditService)lookups).LookupUsedAmount(editor.Demo, "Customers_1"));
        Assert.Equal(0, ((LookupEditService)lookups).LookupUsedAmount(editor.Demo, "Customers"));

        Assert.True(lookups.Delete(editor.Demo, "Customers_1"));
        Assert.True(lookups.Delete(editor.Demo, "Customers_2"));
        Assert.Equal(["Customers"], Names(editor.Save(), "LookUps/LookUp"));
        Assert.Equal(["Customers"], lookups.GetLookups(editor.Demo).Select(l => l.Name));
        // Querying a deleted lookup yields null plus a single runtime error; deleting it again
        // returns false.
        Assert.Null(await editor.Runtime.GetLookup(editor.Demo, "Customers_1"));
        Assert.Equal("The solution has no lookup Customers_1.", Assert.Single(editor.Runtime.Errors).Message);
        Assert.False(lookups.Delete(editor.Demo, "Customers_1"));
    }

    [Fact]
    public async Task ControllersAreClonedDeletedAndDeletedWithAllTheirRelations()
    {
        await using Editor editor = await Editor.Open();
        ISilverControllerEditService controllers = editor.Get<ISilverControllerEditService>();
        // Entities are reloaded from the document before the Order controller model is read and
        // then cloned.
        editor.Get<IEditorService>().ReloadEntities(editor.Demo);
        BusinessControllerEditModel order = controllers.GetController(editor.Demo, "Order");
        // Cloning the same model twice with null names yields Order_Cloned, then Order_Cloned_1,
        // for both the controller and its silver business entity.
        foreach (string _ in new[] { "first", "second" })
        {
            // CloneController returns a model; ApplyChange writes it into the document.
            editor.Get<IEditorService>().ApplyChange(editor.Demo, controllers.CloneController(editor.Demo, order, null, null));
        }

        XmlDocument saved = editor.Save();
        Assert.Equal(["Order_Cloned", "Order_Cloned_1"], Names(saved, "BusinessControllers/BusinessController").Where(n => n.StartsWith("Order_")));
        Assert.Equal(["Order_Cloned", "Order_Cloned_1"], Names(saved, "SilverBusinessEntities/SilverBusinessEntity").Where(n => n.StartsWith("Order_")));
        // Clones read the same data as Order: G-1 is among the rows, and the record with the given
        // key has reference A-2.
        Assert.Contains("G-1", (await editor.Runtime.GetSbelAsync("Order_Cloned_1", [])).Select(e => e.Data.Property("Reference").ValueToString));
        Assert.Equal("A-2", (await editor.Runtime.GetSbeAsync("Order_Cloned", "f1000000-0000-0000-0000-000000000002")).Data.Property("Reference").Value);

        // Deleting the clone's controller leaves its silver business entity; deleting all keeps the shared entity.
        Assert.True(controllers.Delete(editor.Demo, "Order_Cloned"));
        Assert.DoesNotContain("Order_Cloned", Names(editor.Save(), "BusinessControllers/BusinessController"));
        // Delete removes only the controller. The silver business entity is then unreferenced, so
        // DeleteOrphanSbe succeeds.
        Assert.Null(editor.Runtime.GetController("Order_Cloned"));
        Assert.Null(controllers.GetControllerBySBEName(editor.Demo, "Order_Cloned"));
        Assert.Equal(SilverActionsResults.Success, editor.Get<ISilverBusinessEntityEditService>().DeleteOrphanSbe(editor.Demo, "Order_Cloned").Result);
        SilverActionResult clone = controllers.DeleteWithAllRelations(editor.Demo, "Order_Cloned_1");
        Assert.Equal(SilverActionsResults.Success, clone.Result);
        // One line per step. BusinessEntity Order is kept because the original
        // SilverBusinessEntity Order still uses it. Line endings are normalised so the check does
        // not depend on the platform newline.
        Assert.Equal("Deleted BusinessController Order_Cloned_1.\nDeleted SilverBusinessEntity Order_Cloned_1.\nKept BusinessEntity Order: used by SilverBusinessEntity Order.",
            clone.MainMessage.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("Order_Cloned_1", controllers.GetControllersList(editor.Demo).Select(c => c.Name));

        // The test run reports without deleting; the run deletes the controller, the sub-controller showing it, its
        // silver business entity, entity and lists.
        const string report = "BusinessController Order.\n{0} SubController Orders of BusinessController Customer.\n{0} SilverBusinessEntity Order.\n{0} BusinessEntity Order.\n{0} BusinessEntityList OrderList.";
        // The report's {0} is filled with the verb, so the test run and the real run share one
        // expected shape, e.g. "Would delete BusinessController Order." followed by one line per
        // relation.
        SilverActionResult test = controllers.DeleteWithAllRelationsTestRun(editor.Demo, "Order");
        Assert.Equal(SilverActionsResults.Success, test.Result);
        Assert.Equal("Would delete " + string.Format(report, "Would delete"), test.MainMessage.ReplaceLineEndings("\n"));
        // The test run changes nothing: the runtime still finds Order.
        Assert.NotNull(editor.Runtime.GetController("Order"));
        SilverActionResult all = controllers.DeleteWithAllRelations(editor.Demo, "Order");
        Assert.Equal("Deleted " + string.Format(report, "Deleted"), all.MainMessage.ReplaceLineEndings("\n"));
        saved = editor.Save();
        Assert.DoesNotContain("Order", Names(saved, "BusinessEntities/BusinessEntity"));
        Assert.DoesNotContain("OrderList", Names(saved, "BusinessEntityLists/BusinessEntityList"));
        Assert.DoesNotContain("Order", editor.Get<IBusinessEntityEditService>().GetList(editor.Demo).Select(e => e.Name));
        Assert.Null(editor.Runtime.GetController("Order"));
        // The Orders sub-controller goes with Order, leaving Customer with none, while Customer's
        // own rows still load.
        Assert.Empty(editor.Runtime.GetController("Customer").Configuration.SubControllers);
        Assert.Contains("Acme", (await editor.Runtime.GetSbelAsync("Customer", [])).Select(e => e.Data.Property("Name").ValueToString));

        // Once Order is gone, the test run fails with one not-found error, and Delete returns
        // false.
        SilverActionResult missing = controllers.DeleteWithAllRelationsTestRun(editor.Demo, "Order");
        Assert.Equal(SilverActionsResults.Failed, missing.Result);
        Assert.Equal("BusinessController Order was not found.", Assert.Single(missing.Errors).Message);
        Assert.False(controllers.Delete(editor.Demo, "Order"));
    }

    [Fact]
    public async Task SilverBusinessEntitiesAreDeletedWithTheirControllerOrAsOrphans()
    {
        await using Editor editor = await Editor.Open();
        ISilverControllerEditService controllers = editor.Get<ISilverControllerEditService>();
        ISilverBusinessEntityEditService sbes = editor.Get<ISilverBusinessEntityEditService>();
        // A silver business entity still named by a controller is refused, with one error naming
        // that controller.
        SilverActionResult used = sbes.DeleteOrphanSbe(editor.Demo, "Order");
        Assert.Equal(SilverActionsResults.Failed, used.Result);
        Assert.Equal("SilverBusinessEntity Order is used by BusinessController Order.", Assert.Single(used.Errors).Message);

        // A solution without the section gets it with the first silver business entity written.
        editor.Xml.DocumentElement.RemoveChild(editor.Xml.DocumentElement.SelectSingleNode("SilverBusinessEntities"));
        // Entities are reloaded after the SilverBusinessEntities section is removed from the live
        // document, so the edits below start from a solution without it.
        editor.Get<IEditorService>().ReloadEntities(editor.Demo);
        BusinessControllerEditModel order = controllers.GetController(editor.Demo, "Order");
        // A fresh silver business entity model on Order lets each clone carry its own entity,
        // named by the name arguments OrderA and OrderB.
        order.SilverBusinessEntity = new() { Name = "Order", BusinessEntityName = "Order" };
        foreach (string name in new[] { "OrderA", "OrderB" })
        {
            editor.Get<IEditorService>().ApplyChange(editor.Demo, controllers.CloneController(editor.Demo, order, name, name));
        }

        Assert.Equal(["OrderA", "OrderB"], Names(editor.Save(), "SilverBusinessEntities/SilverBusinessEntity"));
        // OrderB reads Order's rows, including A-1.
        Assert.Contains("A-1", (await editor.Runtime.GetSbelAsync("OrderB", [])).Select(e => e.Data.Property("Reference").ValueToString));
        Assert.Equal(["OrderA", "OrderB"], sbes.GetList(editor.Demo).Select(s => s.Name));

        // OrderA's controller goes first, leaving an orphan; OrderB's goes while its controller still names it.
        Assert.True(controllers.Delete(editor.Demo, "OrderA"));
        // With OrderA's controller deleted, its entity is an orphan and can be removed. OrderB is
        // removed through Delete while its controller still names it.
        Assert.Equal(SilverActionsResults.Success, sbes.DeleteOrphanSbe(editor.Demo, "OrderA").Result);
        Assert.Equal(SilverActionsResults.Success, sbes.Delete(editor.Demo, "OrderB", "OrderB").Result);
        XmlDocument saved = editor.Save();
        Assert.Empty(Names(saved, "SilverBusinessEntities/SilverBusinessEntity"));
        Assert.Empty(sbes.GetList(editor.Demo));
        // A second orphan removal of OrderA reports this main message.
        Assert.Equal("Removal of SilverBusinessEntity:OrderA failed.", sbes.DeleteOrphanSbe(editor.Demo, "OrderA").MainMessage);
    }

    [Fact]
    public async Task BasementCallsAreAddedFoundRunAndDeleted()
    {
        await using Editor editor = await Editor.Open();
        IBasementCallEditService calls = editor.Get<IBasementCallEditService>();

        // A load that fails (an unknown solution) does not leave the next load waiting.
        Assert.ThrowsAny<Exception>(() => calls.GetList("NoSuchSolution"));
        Task<List<BasementCallEditModel>> load = Task.Run(() => calls.GetList(editor.Demo));
        Assert.True(load.Wait(TimeSpan.FromSeconds(10)), "the basement calls never loaded");
        // GetList gives CustomerCount before Now, whereas the saved file keeps document order, Now
        // then CustomerCount, with new calls appended.
        Assert.Equal(["CustomerCount", "Now"], load.Result.Select(c => c.Name));

        // Function has the form "Basement:(<SQL>)"; the runtime executes it on the Demo OleDB
        // domain.
        foreach ((string name, string function) in new[] { ("SmallestOrder", "Basement:(SELECT MIN(Amount) FROM Orders)"), ("FirstCustomer", "Basement:(SELECT Name FROM Customer WHERE CustomerId = 1)") })
        {
            editor.Get<IEditorService>().ApplyChange(editor.Demo, new BasementCallEditModel { Name = name, Function = function });
        }

        Assert.Equal(["Now", "CustomerCount", "SmallestOrder", "FirstCustomer"], Names(editor.Save(), "BasementCalls/BasementCall"));
        Assert.Equal("Basement:(SELECT Name FROM Customer WHERE CustomerId = 1)", calls.GetBasementCallByName(editor.Demo, "FirstCustomer").Function);
        // GetBasementCall takes the "BasementCall:<name>" reference, GetBasementCallByName the
        // bare name.
        Assert.Equal("SmallestOrder", calls.GetBasementCall(editor.Demo, "BasementCall:SmallestOrder").Name);
        // Converted because the numeric type returned for MIN(Amount) is not fixed here; the
        // smallest amount is 42.
        Assert.Equal(42.0, Convert.ToDouble(editor.Runtime.BasementCallExecute("BasementCall:SmallestOrder", "OleDB", "Demo")));
        Assert.Equal("Acme", editor.Runtime.BasementCallExecute("BasementCall:FirstCustomer", "OleDB", "Demo"));

        calls.Delete(editor.Demo, calls.GetBasementCallByName(editor.Demo, "SmallestOrder"));
        calls.Delete(editor.Demo, calls.GetBasementCallByName(editor.Demo, "FirstCustomer"));
        Assert.Equal(["Now", "CustomerCount"], Names(editor.Save(), "BasementCalls/BasementCall"));
        Assert.Equal(["CustomerCount", "Now"], calls.GetList(editor.Demo).Select(c => c.Name));
        Assert.Null(calls.GetBasementCall(editor.Demo, "BasementCall:SmallestOrder"));
        // Executing the reference of a deleted call returns null.
        Assert.Null(editor.Runtime.BasementCallExecute("BasementCall:SmallestOrder", "OleDB", "Demo"));

        // After another solution's calls were loaded, a call is looked up among the solution's own.
        XmlDocument other = new();
        other.LoadXml("<Solution />");
        // A solution with ID "other" and an empty root yields no calls. The Demo lookups that
        // follow must still find Demo's own calls.
        Assert.Empty(calls.GetList(new SilverSolution { Configuration = new() { ID = "other" }, ConfigurationManager = new() { ConfigurationFile = other } }));
        Assert.Equal("Now", calls.GetBasementCallByName(editor.Demo, "Now").Name);
        Assert.Equal("CustomerCount", calls.GetBasementCall(editor.Demo, "BasementCall:CustomerCount").Name);
    }
}
