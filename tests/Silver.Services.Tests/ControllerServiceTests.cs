/*
 * Tests the controller service end to end against the sample solution's database, each test
 * logging in as admin and disposing the scope it gets. Single entities are read, created with
 * defaults, updated, upserted and deleted. Lists are filtered by every search operator, sorted,
 * paged and counted, and sub-lists are followed. Lookups, basement calls, extended methods and the
 * user's own entity are reached too. The class sits in the GlobalConfiguration collection, so
 * xUnit runs it one test at a time with the other classes there. That matters because tests change
 * the shared configuration and rows and put them back.
 */
using System.Data;
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Models;
using Xunit;
using static Silver.Core.SilverActionResult;

namespace Silver.Services.Tests;

// Jobs C: business data through IControllerService on the sample solution's database.
[Collection(nameof(GlobalConfiguration))]
public class ControllerServiceTests
{
    /// <summary>
    /// Logs in as admin and resolves the controller service from that login's scope; the caller
    /// owns the scope and must dispose it, since the service belongs to it.
    /// </summary>
    private static async Task<(IServiceScope Scope, IControllerService Controllers)> Controllers()
    {
        IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        return (scope, scope.ServiceProvider.GetRequiredService<IControllerService>());
    }

    /// <summary>
    /// Projects each entity's Name property as text, so list results can be compared as plain
    /// string lists in order.
    /// </summary>
    private static List<string> Names(SilverBusinessEntityList list) => list.Select(e => e.Data.Property("Name").ValueToString).ToList();

    [Fact]
    public async Task AnEntityIsReadByIdAndAMissingIdIsNotFound()
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            // Customer key 2 is read by its key as a string; DisplayText is the entity's
            // configured display value.
            SilverBusinessEntity globex = await controllers.GetSbeAsync("Customer", "2");
            Assert.Equal("Globex", globex.Data.DisplayText);
            Assert.Equal(new DateTime(2026, 2, 10, 10, 30, 0), globex.Data.Property("CreatedOn").Value);
            // An unknown key does not throw; the returned entity has NotFound set.
            Assert.True((await controllers.GetSbeAsync("Customer", "99")).NotFound);
        }
    }

    [Fact]
    public async Task AnEntityIsCreatedWithItsDefaultsUpdatedUpsertedAndDeleted()
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            // A new entity comes back with its configured defaults already filled in, such as City
            // set to Amsterdam.
            SilverBusinessEntity created = await controllers.GetNewSbe("Customer");
            Assert.Equal("Amsterdam", created.Data.Property("City").Value);
            created.Data.Property("Name").Value = "Hooli";
            await controllers.InsertSbeAsync(created.Data);
            Assert.Empty(controllers.Errors);
            // The insert writes the generated key back into the same entity; with customers 1 to 4
            // seeded, the next key is 5.
            string id = created.Data.KeyProperty.ValueToString;
            Assert.Equal("5", id);

            SilverBusinessEntity read = await controllers.GetSbeAsync("Customer", id);
            read.Data.Property("City").Value = "Delft";
            // Upsert updates here because the entity was read from the store; the reread confirms
            // the changed City was saved.
            await controllers.UpsertSbeAsync(read);
            Assert.Equal("Delft", (await controllers.GetSbeAsync("Customer", id)).Data.Property("City").Value);

            SilverBusinessEntity order = await controllers.GetNewSbe("Order");
            order.Data.Property("CustomerId").Value = 5;
            order.Data.Property("Reference").Value = "H-1";
            // For a new order, upsert inserts and assigns a Guid key, unlike the integer key of
            // customers.
            await controllers.UpsertSbeAsync(order);
            Assert.IsType<Guid>(order.Data.KeyProperty.Value);
            Assert.Equal("H-1", (await controllers.GetSbeAsync("Order", order.Data.KeyProperty.ValueToString)).Data.Property("Reference").Value);

            // Delete by controller name and key reports Success; deleting the same row again
            // through the entity fails with exactly one not-found error.
            Assert.Equal(SilverActionsResults.Success, (await controllers.DeleteSbeAsync("Customer", id)).Result);
            Assert.True((await controllers.GetSbeAsync("Customer", id)).NotFound);
            SilverActionResult again = await controllers.DeleteSbeAsync(read.Data);
            Assert.Equal(SilverActionsResults.Failed, again.Result);
            Assert.Equal("Customer 5 was not found.", Assert.Single(again.Errors).Message);

            // A refused insert shows its error only.
            List<INotification> notes = scope.ServiceProvider.GetRequiredService<IUserService>().GetLoggedInUser().Notifications;
            // Clearing the user's notifications first means only those raised by the insert below
            // are counted.
            notes.Clear();
            SilverBusinessEntity taken = await controllers.GetNewSbe("Customer");
            // Key 1 already exists, so the insert is refused and must raise a single Failed
            // notification and no success notice.
            taken.Data.KeyProperty.Value = 1;
            await controllers.InsertSbeAsync(taken.Data);
            Assert.Equal([INotification.NotificationType.Failed], notes.Select(n => n.TypeOfNotification));
        }
    }

    [Fact]
    public async Task AListIsSearchedSortedGroupedPagedCountedAndKeyed()
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            List<SearchFieldModel> inUtrecht = [new() { PropertyName = "City", Operator = "EQ", Value = "Utrecht" }];
            // Two customers are in Utrecht; sorting by Name descending with take 1 keeps only the
            // later name, while SelectCount still reports 2 because it counts the filtered rows
            // before paging.
            SilverBusinessEntityList page = await controllers.GetSbelAsync("Customer", inUtrecht, new SortFieldsModel { Name = "Name", Direction = "descending" }, take: 1);
            Assert.Equal(["Initech"], Names(page));
            // NavigationUrl is built from the lower-cased entity name and the key.
            Assert.Equal("/customer/3", page[0].Data.NavigationUrl);
            Assert.Equal(2, page.Base.SelectCount);

            SilverBusinessController customers = controllers.GetController("Customer");
            Assert.Equal(2, await controllers.GetSbelCountAsync(customers, inUtrecht));
            // Keys come back as strings in key order, for the same filter used by the count.
            Assert.Equal(["1", "3"], await controllers.GetSbelKeysAsync(customers, inUtrecht));
            // An empty filter with a null sort and City as the fourth argument; the expected first
            // two rows differ from the plain key order of the next call.
            Assert.Equal(["Globex", "Umbrella"], Names(await controllers.GetSbelAsync("Customer", [], null, "City", startRow: 0, take: 2)));
            // startRow is zero-based: skipping one row of the key-ordered list (key 1) and taking
            // two gives keys 2 and 3.
            Assert.Equal(["Globex", "Initech"], Names(await controllers.GetSbelAsync("Customer", [], startRow: 1, take: 2)));
        }
    }

    [Theory]
    [InlineData("NE", "Acme", null, "Globex,Initech,Umbrella")]
    [InlineData("GT", "Globex", null, "Initech,Umbrella")]
    [InlineData("GE", "Initech", null, "Initech,Umbrella")]
    [InlineData("LT", "Globex", null, "Acme")]
    [InlineData("LE", "Globex", null, "Acme,Globex")]
    [InlineData("Contains", "ni", null, "Initech")]
    [InlineData("StartsWith", "G", null, "Globex")]
    [InlineData("EndsWith", "lla", null, "Umbrella")]
    [InlineData("between", "B", "H", "Globex")]
    [InlineData("notbetween", "B", "H", "Acme,Initech,Umbrella")]
    public async Task EachSearchOperatorFilters(string op, string value, string end, string expected)
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            List<SearchFieldModel> fields = [new() { PropertyName = "Name", Operator = op, Value = value, ValueEnd = end }];
            // A row named Hooli, which the create test inserts, is ignored so it cannot change the
            // expected names. Between is a string range: with B to H only the name starting with G
            // falls inside, and notbetween returns the other three.
            Assert.Equal(expected.Split(','), Names(await controllers.GetSbelAsync("Customer", fields, take: 10)).Where(n => n != "Hooli"));
        }
    }

    [Fact]
    public async Task NullInAndUnknownOperatorsFilterOrFail()
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            // Exactly one customer has no CreatedOn, so IsNull returns it and IsNotNull below
            // counts the other three.
            Assert.Equal(["Umbrella"], Names(await controllers.GetSbelAsync("Customer", [new() { PropertyName = "CreatedOn", Operator = "IsNull" }])));
            Assert.Equal(3, await controllers.GetSbelCountAsync(controllers.GetController("Customer"), [new() { PropertyName = "CreatedOn", Operator = "IsNotNull" }]));
            // The in operator takes a list as its Value and matches keys 1 and 4.
            Assert.Equal(["Acme", "Umbrella"], Names(await controllers.GetSbelAsync("Customer", [new() { PropertyName = "CustomerId", Operator = "in", Value = new List<int> { 1, 4 } }])));
            // An operator that is not supported throws NotSupportedException instead of returning
            // an empty list.
            await Assert.ThrowsAsync<NotSupportedException>(() => controllers.GetSbelAsync("Customer", [new() { PropertyName = "Name", Operator = "Like", Value = "A" }]));
        }
    }

    [Fact]
    public async Task ASubControllerListsTheOrdersOfACustomer()
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            SilverBusinessEntity acme = await controllers.GetSbeAsync("Customer", "1");
            // Follows the customer's Orders relation to a list of its orders; the references are
            // sorted before comparing, so no order of rows is required.
            SilverBusinessEntityList orders = await controllers.GetSubController("Customer", acme.Data, "Orders");
            Assert.Equal(["A-1", "A-2"], orders.Select(o => o.Data.Property("Reference").ValueToString).Order());
            // An unknown relation name gives null, not an empty list.
            Assert.Null(await controllers.GetSubController("Customer", acme.Data, "Invoices"));
        }
    }

    [Fact]
    public async Task LookupsAreReadCountedAndOfferedFiltered()
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            var demo = controllers.GetCurrentSolution();
            SilverLookUpFilters utrecht = [new SilverLookUpFilter("City", "Utrecht", "EQ")];
            // The lookup returns a DataTable whose Display column combines name and city for each
            // filtered row.
            DataTable rows = await controllers.GetLookup(demo, "Customers", utrecht);
            Assert.Equal(["Acme (Utrecht)", "Initech (Utrecht)"], rows.Rows.Cast<DataRow>().Select(r => r["Display"]));
            Assert.Equal(2, await controllers.GetLookupCount(demo, "Customers", utrecht));
            // Combo box items carry the key as StringValue, here customers 1 and 3.
            Assert.Equal(["1", "3"], (await controllers.GetLookupComboBox(demo, "Customers", utrecht)).Select(c => c.StringValue));
            // This overload names the solution as a string and pages the lookup: skip 1, take 1
            // gives one row.
            Assert.Equal(1, (await controllers.GetLookup("Customers", null, "Demo", skip: 1, take: 1)).Rows.Count);
            // Without a display column the rows are ordered by the first column.
            XmlElement lookupBase = (XmlElement)demo.ConfigurationManager.ConfigurationFile.SelectSingleNode("//LookUp[@name='Customers']/Base");
            // The configuration XML is edited in memory; the next lines put both attributes back
            // so later tests see the lookup unchanged.
            lookupBase.RemoveAttribute("displayDataColumnName");
            Assert.Equal(2, (await controllers.GetLookup(demo, "Customers", utrecht))?.Rows.Count);
            lookupBase.SetAttribute("useCalculatedDisplayData", "false");
            // With calculated display data turned off, the combo text falls back to the key
            // values.
            Assert.Equal(["1", "3"], (await controllers.GetLookupComboBox(demo, "Customers", utrecht)).Select(c => c.Text));
            lookupBase.SetAttribute("useCalculatedDisplayData", "true");
            lookupBase.SetAttribute("displayDataColumnName", "Name");

            // An unknown lookup gives null and records exactly one error naming it.
            Assert.Null(await controllers.GetLookup(demo, "Nope"));
            Assert.Equal("The solution has no lookup Nope.", Assert.Single(controllers.Errors).Message);
        }
    }

    [Fact]
    public async Task BasementCallsExtendedMethodsAndTheUsersControllerAreReached()
    {
        (IServiceScope scope, IControllerService controllers) = await Controllers();
        using (scope)
        {
            // A basement call with no provider or domain still runs and returns a DateTime.
            Assert.IsType<DateTime>(controllers.BasementCallExecute("BasementCall:Now", "", ""));
            // The count is converted to long because the provider decides the numeric type it
            // returns; the sample has four customers.
            Assert.Equal(4L, Convert.ToInt64(controllers.BasementCallExecute("BasementCall:CustomerCount", "OleDB", "Demo")));
            // Without a domain the call returns null and records one error instead of running the
            // SQL.
            Assert.Null(controllers.BasementCallExecute("Basement:(SELECT 1)", "OleDB", ""));
            Assert.Equal("The basement function (SELECT 1) needs a domain.", Assert.Single(controllers.Errors).Message);

            SilverBusinessEntity umbrella = await controllers.GetSbeAsync("Customer", "4");
            // The first call deactivates customer 4, sets Active to 0 on the same entity and
            // reports a main message.
            Assert.Equal("Umbrella is deactivated.", controllers.ExecuteExtendedMethod("Deactivate", umbrella, true).MainMessage);
            Assert.Equal(0, umbrella.Data.Property("Active").Value);
            // Running it again on the now-inactive entity gives a single error instead.
            Assert.Equal("Umbrella is not active.", Assert.Single(controllers.ExecuteExtendedMethod("Deactivate", umbrella, true).Errors).Message);
            // An extended method the Customer controller does not define gives one error naming
            // it.
            Assert.Equal("Customer has no extended method Archive.", Assert.Single(controllers.ExecuteExtendedMethod("Archive", umbrella, true).Errors).Message);

            // The user controller is configured as Person, and GetUserSbeAsync returns the
            // logged-in admin's own Person entity.
            Assert.Equal("Person", controllers.GetUserBusinessController().Configuration.Name);
            Assert.Equal("Ada", (await controllers.GetUserSbeAsync()).Data.Property("FirstName").Value);
        }
    }
}
