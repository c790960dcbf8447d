/*
 * Tests the data services beside the controller service, each in a fresh logged-in scope. Covered
 * are computed codes and scores, delete rules, and method flows compiled from YAML and attached to
 * the solution configuration as default values, visibility, read-only, search and permission
 * checks. It also covers default search fields, per-user notifications, CSV parsing and import
 * into customers, and image resizing and thumbnails. Tests that edit the shared configuration XML
 * or the Demo database remove what they added before ending, because the other tests in the
 * collection read the same data.
 */
using System.Dynamic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.Addons;
using Silver.Models.Enums;
using Silver.Models.SilverModels;
using Silver.Services.ActionFlow;
using SkiaSharp;
using Xunit;

namespace Silver.Services.Tests;

// Jobs C: computed identifiers, permissions and read-only rules, default search fields, notifications, CSV import and
// image compression, each through the registered services.
[Collection(nameof(GlobalConfiguration))]
public class DataServicesTests
{
    /// <summary>
    /// Resolves a required service from the test's scope.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Builds a PNG of the given size filled with solid red, so decoded results can be checked for
    /// size and colour.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using SKBitmap bitmap = new(width, height);
        // Red has a green channel of 0, which lets the centring test tell image pixels from a
        // white background by green alone.
        bitmap.Erase(SKColors.Red);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private static SKBitmap Decode(byte[] image) => SKBitmap.Decode(image);

    // Runs SQL on the Demo solution's database.
    private static void Demo(string sql) => BusinessEntityStore.Execute("Data Source=" + Path.Combine(SampleApplication.Path, "Db", "Demo.db"), sql);

    /// <summary>
    /// Inserting and updating recompute derived properties: Code joins City and Name with a slash,
    /// so the default Amsterdam becomes Delft after the update.
    /// </summary>
    [Fact]
    public async Task IdentifiersAreComputedOnInsertAndUpdateAndRulesAreApplied()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IControllerService controllers = Get<IControllerService>(scope);
        SilverBusinessEntity customer = await controllers.GetNewSbe("Customer");
        customer.Data.Property("Name").Value = "Stark";
        customer.Data.Property("Active").Value = 1;
        await controllers.InsertSbeAsync(customer.Data);
        Assert.Equal("Amsterdam/Stark", customer.Data.Property("Code").Value);
        Assert.Equal(18, Convert.ToInt32(customer.Data.Property("Score").Value));

        customer.Data.Property("City").Value = "Delft";
        await controllers.UpdateSbeAsync(customer.Data);
        SilverBusinessEntity read = await controllers.GetSbeAsync("Customer", customer.Data.KeyProperty.ValueToString);
        Assert.Equal("Delft/Stark", read.Data.Property("Code").Value);
        // The inserted customer is removed again so the shared database keeps its seeded rows.
        await controllers.DeleteSbeAsync(read.Data);

        IMethodEvaluator methods = Get<IMethodEvaluator>(scope);
        SilverBusinessEntity order = await controllers.GetSbeAsync("Order", "f1000000-0000-0000-0000-000000000003");
        // The Order configuration has delete set to false, as the permissions test restores at its
        // end, so deleting order 3 is refused while a customer may be deleted.
        Assert.False(await methods.EvaluateDelete(controllers.GetController("Order"), order.Data));
        Assert.True(await methods.EvaluateDelete(controllers.GetController("Customer"), read.Data));
        Assert.True((await controllers.GetSbeAsync("Person", "1")).Data.Property("USERID").ReadOnly);
    }

    // Compiles a method flow of Data/flows into the solution's actions; a caller of it with one input.
    private static MethodCallerAction SaveMethod(IServiceScope scope, string flow, string input, ActionVariableTypes type, SilverParameter value)
    {
        // Reads the YAML from the test output's Data/flows folder; the compiled action is added to
        // the solution's actions and saved, so the caller can find it by ActionId.
        IAction method = Get<IActionFlowCompiler>(scope).Compile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", flow))).Action;
        ISolutionService solutions = Get<ISolutionService>(scope);
        SilverSolution demo = solutions.GetCurrentSolution();
        SolutionConfigurations configurations = solutions.GetSolutionConfigurations(demo);
        configurations.Actions.Add(method);
        solutions.SaveSolutionConfigurations(demo, configurations);
        MethodCallerAction caller = new() { MethodId = method.ActionId, IsActive = true };
        // The caller passes exactly one required parameter, named by input, whose value comes from
        // the given parameter.
        caller.RequiredParameters.Add(new ActionVariableDynamicMeta { Name = input, Type = type, Parameter = value });
        return caller;
    }

    // Puts the caller (or an empty element) into the solution's configuration as the editor writes it: <path>/<element>;
    // returns what to remove.
    private static XmlElement Attach(IServiceScope scope, string path, string element, MethodCallerAction caller = null)
    {
        // The caller is serialized with the element name as its root, as the configuration editor
        // writes it, then imported into the solution's XML document.
        XmlDocument callerXml = new();
        using (XmlWriter writer = callerXml.CreateNavigator().AppendChild())
        {
            new XmlSerializer(typeof(MethodCallerAction), new XmlRootAttribute(element)).Serialize(writer, caller ?? new MethodCallerAction());
        }

        XmlNode parent = Get<ISolutionService>(scope).GetCurrentSolution().ConfigurationManager.ConfigurationFile.SelectSingleNode(path);
        XmlElement node = (XmlElement)parent.AppendChild(parent.OwnerDocument.ImportNode(callerXml.DocumentElement, true));
        // With no caller, the serialized element is emptied of attributes and children, leaving a
        // bare element to attach other elements under.
        if (caller == null)
        {
            node.RemoveAll();
        }

        return node;
    }

    [Fact]
    public async Task AMethodCallerRunsItsMethodAndGivesATypedResult()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        MethodCallerAction caller = SaveMethod(scope, "double-method.yaml", "x", ActionVariableTypes.Number,
            new SilverParameter { Value = "$$Local:Customer.Properties.Score$$ + 1", ParameterType = SilverParameterType.DynamicVariable });
        SilverBusinessEntity acme = await Get<IControllerService>(scope).GetSbeAsync("Customer", "1");
        acme.Data.Property("Score").Value = 20;
        IMethodEvaluator methods = Get<IMethodEvaluator>(scope);
        // The parameter is Score + 1, so with Score set to 20 the input is 21 and the doubling
        // method returns 42.
        Assert.Equal(42.0, await methods.RunMethodCaller<double>(new BusinessEntityMethodEvaluatorContext(acme.Data), caller, "Score"));

        // The same method gives an order's default amount, as the property's default value method.
        caller.RequiredParameters[0].Parameter = new SilverParameter { Value = "4.5", ParameterType = SilverParameterType.Constant };
        // Empty Source elements are added under both properties first; the DefaultValueMethod
        // callers then go inside them, so removing each Source also removes its caller.
        XmlNode source = Attach(scope, "//BusinessEntity[@name='Order']/BaseEntity/Property[@name='Amount']", "Source");
        Attach(scope, "//BusinessEntity[@name='Order']/BaseEntity/Property[@name='Amount']/Source", "DefaultValueMethod", caller);
        XmlNode reference = Attach(scope, "//BusinessEntity[@name='Order']/BaseEntity/Property[@name='Reference']", "Source");
        Attach(scope, "//BusinessEntity[@name='Order']/BaseEntity/Property[@name='Reference']/Source", "DefaultValueMethod", caller);
        IBusinessEntity newOrder = (await Get<IControllerService>(scope).GetNewSbe("Order")).Data;
        // A new order's Amount default runs the method on the constant 4.5 and gets 9.
        Assert.Equal(9.0, newOrder.Property("Amount").Value);
        // A text property's default is the method's Object result.
        Assert.Equal("4.5 doubled", newOrder.Property("Reference").Value);
        // Removing the added Source elements leaves the Order configuration as before.
        source.ParentNode.RemoveChild(source);
        reference.ParentNode.RemoveChild(reference);

        // A method that returns no boolean gives none.
        Assert.False(await methods.RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(acme.Data), caller, "Visible"));
        Assert.Contains(Get<IUserService>(scope).GetLoggedInUser().Notifications, n => n.Message.StartsWith("method of type Visible does not have a"));
    }

    [Fact]
    public async Task BooleanMethodsDecideVisibilityReadOnlySearchHeaderAndPermissions()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        MethodCallerAction caller = SaveMethod(scope, "bool-method.yaml", "x", ActionVariableTypes.Number,
            new SilverParameter { Value = "$$Local:Order.Properties.Amount$$", ParameterType = SilverParameterType.DynamicVariable });
        const string order = "//BusinessEntity[@name='Order']", reference = order + "/BaseEntity/Property[@name='Reference']";
        XmlElement security = (XmlElement)Get<ISolutionService>(scope).GetCurrentSolution().ConfigurationManager.ConfigurationFile.SelectSingleNode(order + "/Security");
        List<XmlElement> added = [Attach(scope, reference, "Input"), Attach(scope, reference, "Search"), Attach(scope, reference, "Label")];
        ((XmlElement)added[0].ParentNode).SetAttribute("hideFromUI", "true");
        added.Add(Attach(scope, reference, "HideFromUiMethod", caller));
        // Each flag is switched on and its deciding method is attached under the element that
        // carries it, so the method result, not the constant, sets the flag.
        foreach ((XmlElement node, string flag, string method) in new[] { (added[0], "readOnly", "ReadOnlyMethod"), (added[1], "searchField", "SearchFieldMethod"), (added[2], "alwaysShowHeader", "AlwaysShowHeaderMethod") })
        {
            node.SetAttribute(flag, "true");
            Attach(scope, $"{reference}/{node.Name}", method, caller);
        }

        foreach (string right in new[] { "create", "retrieve", "update", "delete" })
        {
            // Setting a right to Method makes the matching CreateMethod, RetrieveMethod,
            // UpdateMethod or DeleteMethod element decide it; right[1..] is the name after its
            // capitalised first letter.
            security.SetAttribute(right, "Method");
            added.Add(Attach(scope, order + "/Security", char.ToUpper(right[0]) + right[1..] + "Method", caller));
        }

        IControllerService controllers = Get<IControllerService>(scope);
        IMethodEvaluator methods = Get<IMethodEvaluator>(scope);
        SilverBusinessController orders = controllers.GetController("Order");
        // Order 1 is 120.5, order 2 is 80: the method says whether the amount is over 100.
        foreach ((string id, bool large) in new[] { ("f1000000-0000-0000-0000-000000000001", true), ("f1000000-0000-0000-0000-000000000002", false) })
        {
            IBusinessEntity entity = (await controllers.GetSbeAsync(orders, id)).Data;
            BusinessEntityProperty property = entity.Property("Reference");
            // All four property flags and all four permissions follow the same method, so each is
            // true for the large order and false for the small one.
            Assert.Equal([large, large, large, large], new[] { property.HideFromUI, property.ReadOnly, property.SearchField, property.AlwaysShowHeader });
            Assert.Equal([large, large, large, large], new[]
            {
                await methods.EvaluateCreate(orders, entity), await methods.EvaluateRetrieve(orders, entity),
                await methods.EvaluateUpdate(orders, entity), await methods.EvaluateDelete(orders, entity)
            });
        }

        // Removes every added element and resets Security to only delete="false", the same rule
        // the delete check in the identifier test relies on.
        added.ForEach(node => node.ParentNode.RemoveChild(node));
        security.RemoveAllAttributes();
        security.SetAttribute("delete", "false");
        ((XmlElement)Get<ISolutionService>(scope).GetCurrentSolution().ConfigurationManager.ConfigurationFile.SelectSingleNode(reference)).RemoveAttribute("hideFromUI");
    }

    [Fact]
    public async Task DefaultSearchFieldsComeFromTheConfiguration()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        List<SearchFieldModel> fields = Get<ISearchService>(scope).GetControllerDefaultSearchFields("Customer");
        // The Customer configuration supplies two default filters; applied together they leave one
        // customer.
        Assert.Equal(["City EQ Utrecht", "Active EQ 1"], fields.Select(f => $"{f.PropertyName} {f.Operator} {f.Value}"));
        Assert.Equal(["Acme"], (await Get<IControllerService>(scope).GetSbelAsync("Customer", fields)).Select(c => c.Data.Property("Name").Value));
    }

    [Fact]
    public async Task NotificationsAreCreatedListedUnseenAndMarkedAsSeen()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("jan", "welcome");
        INotificationService notifications = Get<INotificationService>(scope);
        // Sets OnNotify to a handler that does nothing, so creating notifications calls no real
        // handler.
        Get<ISilverSharedState>(scope).OnNotify = (_, _) => { };
        await notifications.CreateNotification("2", "Invoice ready", "Invoice 12", "/invoices/12");
        await notifications.CreateNotification("2", "Order late", "Order 9", "/orders/9");
        // Both notifications went to user 2 and show up as unseen for the logged-in user, so that
        // user is user 2.
        Assert.Equal(2, (await notifications.GetUsersUnseenNotifications()).Count);

        // Marking by link affects only the notification with that link; the full list still holds
        // both.
        await notifications.MarkAsSeenByLink(new NotificationModel { Link = "/orders/9" });
        Assert.Equal(["Invoice ready"], (await notifications.GetUsersUnseenNotifications()).Select(n => n.Message));
        Assert.Equal(2, (await notifications.GetUsersNotifications()).Count);
    }

    [Fact]
    public async Task CsvIsParsedFromEachSourceWithOrWithoutHeader()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        ISilverCsvManager csv = Get<ISilverCsvManager>(scope);
        // The third line has only empty fields and is dropped, so each source gives two rows;
        // UTF-8 keeps the accented letters in every path.
        const string text = "Name;City\nÉclair;Zürich\n;\nMüller;Köln\n";
        string file = Path.Combine(SampleApplication.Path, "customers.csv");
        File.WriteAllText(file, text);
        foreach (List<ExpandoObject> rows in new[]
        {
            csv.ParseCsv(text, ";", true), csv.ParseCsv(Encoding.UTF8.GetBytes(text), ";", true),
            csv.ParseCsv(new MemoryStream(Encoding.UTF8.GetBytes(text)), ";", true), csv.ParseCsvFile(file, ";", true)
        })
        {
            Assert.Equal(["Zürich", "Köln"], rows.Cast<IDictionary<string, object>>().Select(r => r["City"]));
        }

        List<ExpandoObject> headless = csv.ParseCsv("a,b\nc,d", ",", false);
        // Without a header row, fields are named Field1, Field2 and so on.
        Assert.Equal(["a", "c"], headless.Cast<IDictionary<string, object>>().Select(r => r["Field1"]));
        // A missing file gives null, not an empty list.
        Assert.Null(csv.ParseCsvFile(Path.Combine(SampleApplication.Path, "missing.csv"), ";", true));
    }

    [Fact]
    public async Task CsvRowsUpdateExistingEntitiesAndAddNewOnesWithGeneratedKeys()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        ISilverCsvManager csv = Get<ISilverCsvManager>(scope);
        IControllerService controllers = Get<IControllerService>(scope);
        List<ExpandoObject> rows = csv.ParseCsv("CustomerId;Naam;City\n4;Umbrella Corp;Raccoon City\n;Wayne;Gotham\n", ";", true);
        // The dictionary maps the CSV column Naam to the Name property; the row with key 4 updates
        // that customer, and the row without a key is inserted.
        await csv.ImportData("Customer", rows, true, true, true, new() { ["Naam"] = "Name" });

        Assert.Equal("Umbrella Corp", (await controllers.GetSbeAsync("Customer", "4")).Data.Property("Name").Value);
        SilverBusinessEntity wayne = Assert.Single(await controllers.GetSbelAsync("Customer", [new() { PropertyName = "Name", Operator = "EQ", Value = "Wayne" }]));
        // The inserted row got a generated key above the seeded keys 1 to 4.
        Assert.True(Convert.ToInt32(wayne.Data.KeyProperty.Value) > 4);
        // The imported row is deleted and customer 4 gets its name and city back, so the shared
        // data is as before.
        await controllers.DeleteSbeAsync(wayne.Data);
        SilverBusinessEntity umbrella = await controllers.GetSbeAsync("Customer", "4");
        umbrella.Data.Property("Name").Value = "Umbrella";
        umbrella.Data.Property("City").Value = "Rotterdam";
        await controllers.UpdateSbeAsync(umbrella.Data);

        // A refused update or insert stops the import: no row is added after it and no success is shown.
        List<INotification> notes = Get<IUserService>(scope).GetLoggedInUser().Notifications;
        notes.Clear();
        // This SQLite trigger aborts any update that sets Name to Bad, so the first row of the
        // next import fails.
        Demo("CREATE TRIGGER Refuse BEFORE UPDATE ON Customer WHEN NEW.Name = 'Bad' BEGIN SELECT RAISE(ABORT, 'Name refused'); END");
        await csv.ImportData("Customer", csv.ParseCsv("CustomerId;Name\n4;Bad\n;Late\n", ";", true), true, true, true, null);
        Demo("DROP TRIGGER Refuse");
        // Key 50 appears twice, so inserting it the second time fails and the import stops before
        // key 51.
        await csv.ImportData("Customer", csv.ParseCsv("CustomerId;Name\n50;Twice\n50;Twice\n51;Late\n", ";", true), true, true, false, null);
        Demo("DELETE FROM Customer WHERE CustomerId = 50");
        // Each stopped import leaves one Failed notification and no success notice, and neither
        // later row named Late was added.
        Assert.Equal([INotification.NotificationType.Failed, INotification.NotificationType.Failed], notes.Select(n => n.TypeOfNotification));
        Assert.Empty(await controllers.GetSbelAsync("Customer", [new() { PropertyName = "Name", Operator = "EQ", Value = "Late" }]));
    }

    [Fact]
    public async Task CsvRowsOfMoreThanAThousandExistingKeysAreAllUpdated()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        ISilverCsvManager csv = Get<ISilverCsvManager>(scope);
        IControllerService controllers = Get<IControllerService>(scope);
        // A recursive SQLite query inserts 1001 customers with keys 10001 to 11001, all in the
        // city Bulk.
        Demo("WITH RECURSIVE n(i) AS (SELECT 10001 UNION ALL SELECT i + 1 FROM n WHERE i < 11001) INSERT INTO Customer (CustomerId, Name, City) SELECT i, 'Old', 'Bulk' FROM n");
        try
        {
            // One CSV row per inserted key sets every name to New; all 1001 must be updated, with
            // no row left as Old.
            string text = "CustomerId;Name\n" + string.Concat(Enumerable.Range(10001, 1001).Select(i => $"{i};New\n"));
            await csv.ImportData("Customer", csv.ParseCsv(text, ";", true), true, true, false, null);
            List<SearchFieldModel> bulk = [new() { PropertyName = "City", Operator = "EQ", Value = "Bulk" }];
            Assert.Equal(["New"], (await controllers.GetSbelAsync("Customer", bulk, take: 2000)).Select(c => c.Data.Property("Name").Value).Distinct());
            Assert.Equal(1001, await controllers.GetSbelCountAsync(controllers.GetController("Customer"), bulk));
        }
        finally
        {
            // The bulk rows are removed even when an assertion fails, so other tests see the usual
            // customers.
            Demo("DELETE FROM Customer WHERE City = 'Bulk'");
        }
    }

    [Fact]
    public async Task ImagesAreCompressedPositionedConvertedAndMadeIntoThumbnails()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IImageCompressor images = Get<IImageCompressor>(scope);
        byte[] wide = Png(200, 100);
        using (SKBitmap fitted = Decode(images.CompressImage(wide, 50, 50)))
        {
            // Keeping the ratio, a 200 by 100 image fitted into 50 by 50 becomes 50 by 25.
            Assert.Equal((50, 25), (fitted.Width, fitted.Height));
        }

        using (SKBitmap stretched = Decode(images.CompressImage(wide, 50, 50, respectRatio: false)))
        {
            Assert.Equal((50, 50), (stretched.Width, stretched.Height));
        }

        // Centred on a 50 by 50 canvas, the 50 by 25 image covers roughly rows 12 to 37, so row 2
        // is background and the middle pixel is red.
        using (SKBitmap centred = Decode(images.CompressImage(wide, 50, 50, true, false, 90, ImageCompressPositioning.Center)))
        {
            Assert.Equal((50, 50), (centred.Width, centred.Height));
            // The canvas around the centred image is white (JPEG keeps it nearly so).
            Assert.True(centred.GetPixel(25, 2).Green > 240);
            Assert.True(centred.GetPixel(25, 25).Green < 50);
        }

        byte[] webp = images.CompressImage(new MemoryStream(wide), 20, 10, 80, fileFormat: FileFormat.Webp);
        // A WebP result converted back to PNG must be recognised as PNG by the codec.
        Assert.Equal(SKEncodedImageFormat.Png, SKCodec.Create(new MemoryStream(images.ConvertWebPToPng(webp))).EncodedFormat);

        IControllerService controllers = Get<IControllerService>(scope);
        SilverBusinessEntity person = await controllers.GetSbeAsync("Person", "3");
        person.Data.Property("Photo").Value = Png(64, 128);
        // Saving a photo makes the update fill the Thumbnail property; a 64 by 128 photo gives a
        // 16 by 32 thumbnail, a quarter of each side with the ratio kept.
        await controllers.UpdateSbeAsync(person.Data);
        using SKBitmap thumbnail = Decode((byte[])(await controllers.GetSbeAsync("Person", "3")).Data.Property("Thumbnail").Value);
        Assert.Equal((16, 32), (thumbnail.Width, thumbnail.Height));
    }
}
