/*
 * Exercises the designer-side services, each resolved from a sample-application scope, against the
 * shared Demo solution in SilverApplication.Instance. Most tests only read. The configuration test
 * restores in finally: it swaps back the solution node, saves the application configuration and
 * reassigns the live authorizations and OData domains. The pick-list test removes the format
 * attribute it sets. The card designer test works on two local control classes and touches no
 * solution. The action editor test opens its scope through an admin login instead of a plain
 * sample scope.
 */
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Silver.Application;
using Silver.Blazor.Editor.Services;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.Authorizations;
using Silver.Models.EditModel;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.Solution;
using Silver.Models.SilverMenus;
using Silver.Models.Template;
using Silver.Services.EditorServices;
using Xunit;

namespace Silver.Services.Tests;

// Jobs E (designer side): search in the definitions, configuration, card designer, data types, action editor,
// dependency analysis and pick-lists, each through the services UseEditorServices registers.
[Collection(nameof(GlobalConfiguration))]
public class EditorServicesTests
{
    /// <summary>
    /// Resolves a required service from the given scope; throws if it is not registered.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Found by configuration name on every access; First throws if the application has no solution
    /// named Demo.
    /// </summary>
    private static SilverSolution Demo => SilverApplication.Instance.Solutions.First(solution => solution.Configuration.Name == "Demo");

    [Fact]
    public void SearchFindsDefinitionsAndKeepsTheControllersEntity()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        ISearchEditService search = Get<ISearchEditService>(scope);

        // Maps each hit to "kind name" and sorts, so assertions ignore search order. Other model
        // kinds fall back to their type name.
        List<string> Names(IEnumerable<IBaseEditModel> found) => found.Select(model => model switch
        {
            BaseEntityEditModel baseEntity => "base " + baseEntity.Name,
            BusinessEntityEditModel entity => "entity " + entity.Name,
            BusinessControllerEditModel controller => "controller " + controller.Name,
            Silver.Models.EditModel.Lookup.LookUpEditModel lookup => "lookup " + lookup.Name,
            Silver.Models.EditModel.BasementCalls.BasementCallEditModel call => "call " + call.Name,
            _ => model.GetType().Name
        }).OrderBy(name => name).ToList();

        // OrderId matches only the Order base entity and business entity.
        Assert.Equal(["base Order", "entity Order"], Names(search.SearchAll(Demo, "OrderId")));
        // A controller matches on its own fields (a sub-controller, its UI name) or through its entity (the main list).
        Assert.Equal(["base Order", "controller Customer", "controller Order"], Names(search.SearchAll(Demo, "Orders")));
        Assert.Equal(["controller Order"], Names(search.SearchAll(Demo, "OrderList")));
        // Without matchCase the text matches regardless of case: "customer" finds CustomerCount
        // and Customers.
        Assert.Equal(["call CustomerCount", "lookup Customers"], Names(search.SearchCustom(Demo, "customer", includeLookup: true, includeBasement: true)));
        // The "dataType:" prefix searches by a property's data type; only the Customer business
        // entity matches boolean.
        Assert.Equal(["entity Customer"], Names(search.SearchCustom(Demo, "dataType:boolean", includeBusiness: true)));
        Assert.Equal(["lookup Customers"], Names(search.SearchCustom(Demo, "Customers", matchCase: true, matchWhole: true, includeLookup: true)));
        Assert.Equal(["lookup Customers"], Names(search.SearchCustom(Demo, "Customer", matchWhole: true, includeLookup: true)));
        // With matchCase, lowercase "customers" finds nothing.
        Assert.Empty(search.SearchCustom(Demo, "customers", matchCase: true, includeLookup: true));
        // A list of strings or numbers is searched item by item.
        Assert.True(search.SearchInDept(new { Names = new List<string> { "Acme", "Globex" } }, "globex", false, false));
        // The "member:value" form targets the Ids member, and the int item 42 matches.
        Assert.True(search.SearchInDept(new { Ids = new List<int> { 7, 42 } }, "Ids:42", false, true));

        // Silver business entities are loaded before the controller is read. The asserts then
        // check that SearchAll leaves Customer's SilverBusinessEntity as it was.
        Get<ISilverBusinessEntityEditService>(scope).GetList(Demo);
        BusinessControllerEditModel customer = Get<ISilverControllerEditService>(scope).GetController(Demo, "Customer");
        Assert.Equal("Customer", customer.SilverBusinessEntity?.Name);
        search.SearchAll(Demo, "Orders");
        Assert.Equal("Customer", customer.SilverBusinessEntity?.Name);

        IEditorService editor = Get<IEditorService>(scope);
        // Takes each operator item's Value. Datetime gets comparisons and ranges but no text
        // operators, and Boolean gets only equality. A null type gets nine, the same count as
        // string.
        List<object> Operators(string dataType) => editor.GetSearchOperators(dataType).Select(item => item.Value).ToList();
        Assert.Equal(["EQ", "NE", "Contains", "NotContains", "StartsWith", "EndsWith", "In", "IsNull", "IsNotNull"], Operators("string"));
        Assert.Equal(["EQ", "NE", "In", "IsNull", "IsNotNull", "GT", "GE", "LT", "LE", "BETWEEN", "NOTBETWEEN"], Operators("datetime"));
        Assert.Equal(["EQ", "NE"], Operators("Boolean"));
        Assert.Equal(9, Operators(null).Count);
        // The extended operator list has fifteen entries.
        Assert.Equal(15, editor.GetExtendedSearchOperators().Count);
    }

    [Fact]
    public void SolutionEntriesAreReadChangedAndSavedAndInvalidProfilesAreRefused()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        IConfigurationEditService configurations = Get<IConfigurationEditService>(scope);
        XmlDocument document = SilverApplication.Instance.Configuration.ApplicationDocument;
        // Cloned before any change so finally can swap it back. The live authorizations and a copy
        // of the domain list are kept so they can be reassigned.
        XmlNode original = document.SelectSingleNode("//Solutions/Solution[@name='Demo']").Clone();
        AuthorizationConfiguration liveAuthorizations = Demo.Configuration.Authorizations;
        List<Silver.Configuration.SilverSolutionDomainOData> liveDomains = Demo.Configuration.Domains.OData.ToList();
        // The application configuration file SaveSolution writes; the asserts reread it from disk.
        string file = Path.Combine(SampleApplication.Path, "Xml", "SilverApplication.xml");
        try
        {
            SASolutionEditModel demo = configurations.GetSolutionConfigurations(true).Single(solution => solution.Name == "Demo");
            Assert.Equal(Demo.Configuration.ID, demo.SolutionID);
            // Builds an OAuth2 authorization-code profile whose endpoints sit on the given host.
            // Refused changes below vary the host and the id.
            AuthorizationProfile Exact(string id, string host) => new()
            {
                ProfileId = id, Type = AuthorizationType.OAuth2,
                OAuth2 = new OAuth2Settings { ClientId = "silver", ClientSecret = "s3cret", GrantType = OAuth2GrantType.AuthorizationCode,
                    AuthorizationEndpoint = $"https://{host}/api/oauth2/auth", TokenEndpoint = $"https://{host}/api/oauth2/token" }
            };
            demo.Authorizations.Profiles.Add(Exact("exact", "start.exactonline.nl"));
            demo.Authorizations.Profiles.Add(new AuthorizationProfile { ProfileId = "partner", Type = AuthorizationType.BearerToken, AppCredentials = new() { BearerToken = "t0ken" } });
            // Each domain refers to a profile by id: the OData one to the bearer-token profile,
            // the ExactOnline one to the OAuth2 profile.
            demo.Domains.ODataDomains = new() { OData = [new() { Identifier = "Partner", BaseURL = "http://127.0.0.1:9/odata", AuthorizationProfileId = "partner" }] };
            demo.Domains.ExactOnlineDomains = new() { ExactOnline = [new() { Identifier = "Exact", Division = "42", AuthorizationProfileId = "exact" }] };
            // Validates, writes the file and updates the live solution, as the following asserts
            // show.
            configurations.SaveSolution(demo);

            // On disk: the other entries of the solution stay, the secrets are encrypted.
            XmlDocument saved = new();
            saved.Load(file);
            XmlNode solution = saved.SelectSingleNode("//Solutions/Solution[@name='Demo']");
            // Entries the edit model does not carry survive the save: the file attribute, the
            // OleDB domain and the environment secret.
            Assert.Equal("Demo.xml", solution.Attributes["file"].Value);
            Assert.NotNull(solution.SelectSingleNode("Domains/OleDBDomains/OleDB[@identifier='Demo']"));
            Assert.NotNull(solution.SelectSingleNode("EnvironmentSecrets/Variable[@name='ApiKey']"));
            Assert.Equal("http://127.0.0.1:9/odata", solution.SelectSingleNode("Domains/ODataDomains/OData/@baseURL").Value);
            string secret = solution.SelectSingleNode("Authorizations/Profile[@id='exact']/OAuth2/@clientSecret").Value;
            Assert.NotEqual("s3cret", secret);
            // The save replaces the Authorizations element rather than adding a second one.
            Assert.Single(solution.SelectNodes("Authorizations"));

            // The live solution has both domains, the Exact one on its region's API, and the decrypted profiles.
            Assert.Equal(["Partner OData http://127.0.0.1:9/odata", "Exact ExactOnline https://start.exactonline.nl/api/v1"],
                Demo.Configuration.Domains.OData.Select(domain => $"{domain.Identifier} {domain.ODataType} {domain.BaseURL}"));
            // The live profile holds the plain client secret while the file holds another value; a
            // reread edit model also yields plain values.
            Assert.Equal("s3cret", Demo.Configuration.Authorizations.Profiles.Single(profile => profile.ProfileId == "exact").OAuth2.ClientSecret);
            SASolutionEditModel reread = configurations.GetSolutionConfigurations(true).Single(item => item.Name == "Demo");
            Assert.Equal("t0ken", reread.Authorizations.Profiles.Single(profile => profile.ProfileId == "partner").AppCredentials.BearerToken);
            Assert.Equal("42", reread.Domains.ExactOnlineDomains.ExactOnline.Single().Division);

            // Refused: a profile id twice, an incomplete profile, a domain on a missing profile, an Exact domain on another host.
            string before = File.ReadAllText(file);
            // Rereads a fresh edit model each time, so one refused change does not leak into the
            // next. It applies the change, asserts SaveSolution throws T with the given text in
            // its message, and checks the file text.
            void Refused<T>(Action<SASolutionEditModel> change, string message) where T : Exception
            {
                SASolutionEditModel edited = configurations.GetSolutionConfigurations(true).Single(item => item.Name == "Demo");
                change(edited);
                Assert.Contains(message, Assert.Throws<T>(() => configurations.SaveSolution(edited)).Message);
                Assert.Equal(before, File.ReadAllText(file));
            }
            Refused<ArgumentException>(edited => edited.Authorizations.Profiles.Add(Exact("exact", "start.exactonline.be")), "exact is used more than once");
            Refused<ArgumentException>(edited => edited.Authorizations.Profiles.Add(new AuthorizationProfile { ProfileId = "basic", Type = AuthorizationType.Basic }), "basic: the user name is required");
            Refused<ArgumentException>(edited => edited.Domains.ODataDomains.OData[0].AuthorizationProfileId = "gone", "OData domain Partner");
            Refused<ArgumentException>(edited => edited.Authorizations.Profiles[0] = Exact("exact", "example.com"), "ExactOnline domain Exact");
            // A save that fails on disk is rolled back in the document.
            string path = SilverApplication.Instance.Configuration.ApplicationPath;
            // A missing folder under ApplicationPath makes the disk write fail after validation
            // passes. The document must then still hold "Partner" rather than "Renamed".
            SilverApplication.Instance.Configuration.ApplicationPath = Path.Combine(path, "missing");
            try
            {
                Refused<InvalidOperationException>(edited => edited.Domains.ODataDomains.OData[0].Identifier = "Renamed", "could not be saved");
            }
            finally
            {
                // Restored in its own finally so the outer cleanup's SaveConfiguration writes to
                // the real path.
                SilverApplication.Instance.Configuration.ApplicationPath = path;
            }
            Assert.Equal("Partner", document.SelectSingleNode("//Solutions/Solution[@name='Demo']/Domains/ODataDomains/OData/@identifier").Value);
        }
        finally
        {
            // Swaps the cloned original back, writes it, then reassigns the live objects, since
            // the save had replaced them.
            XmlNode current = document.SelectSingleNode("//Solutions/Solution[@name='Demo']");
            current.ParentNode.ReplaceChild(original, current);
            SilverApplication.Instance.Configuration.SaveConfiguration();
            Demo.Configuration.Authorizations = liveAuthorizations;
            Demo.Configuration.Domains.OData = liveDomains;
        }
    }

    // Controls of a card as the card designer's pages declare them.
    public class TextControl : ICardControl
    {
        /// <summary>
        /// A new Guid per instance. The designer's copies must get ids of their own, which the
        /// distinct count later checks.
        /// </summary>
        public Guid ControlId { get; set; } = Guid.NewGuid();

        public string Text { get; set; }
    }

    /// <summary>
    /// Container used by the designer test. AllowDrop and AllowPaste are flags the designer
    /// changes, such as AllowPaste on a cut panel. They are left out of Newtonsoft JSON.
    /// </summary>
    public class PanelControl : ICardContainer
    {
        public Guid ControlId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Starts empty, so an emptied panel renders as "[]".
        /// </summary>
        public List<ICardControl> Controls { get; set; } = new();

        [JsonIgnore]
        public bool AllowDrop { get; set; } = true;

        [JsonIgnore]
        public bool AllowPaste { get; set; } = true;
    }

    [Fact]
    public void TheCardDesignerCopiesCutsPastesMovesAndSelects()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        ICardEditorService designer = Get<ICardEditorService>(scope);
        TextControl a = new() { Text = "a" }, b = new() { Text = "b" }, c = new() { Text = "c" };
        PanelControl panel = new() { Controls = [c] };
        BeCard card = new() { Name = "CustomerCard", Controls = [a, b, panel] };
        // Renders a container as comma-separated texts with panels bracketed, recursively; a,b and
        // a panel holding c give "a,b,[c]".
        string Layout(ICardContainer container) => string.Join(",", container.Controls.Select(control =>
            control is TextControl text ? text.Text : "[" + Layout((ICardContainer)control) + "]"));

        // A copy is a new control with new ids, every paste another copy.
        designer.CopyItem(panel, card);
        // The copied panel is pasted after b, then inside a (ignored, a is no container), then
        // before a, turning a,b,[c] into [c],a,b,[c],[c].
        designer.Paste(b, card, CardPasteTypes.After);
        designer.Paste(a, card, CardPasteTypes.Inside);
        designer.Paste(a, card, CardPasteTypes.Before);
        // Pasting inside a text control does nothing.
        Assert.Equal("[c],a,b,[c],[c]", Layout(card));
        // Five top-level controls plus the three c's inside the panels give eight distinct ids, so
        // every paste copied the panel and its child afresh.
        Assert.Equal(8, card.Controls.Concat(card.Controls.OfType<PanelControl>().SelectMany(item => item.Controls)).Select(item => item.ControlId).Distinct().Count());

        // Cut and paste within one container moves the control, before or after, and replaces the target.
        designer.CutItem(panel, card);
        // Cutting marks the panel as not pastable until the paste lands.
        Assert.False(panel.AllowPaste);
        // Pasting the cut panel before the first control in the same container moves it: the same
        // instance, with AllowPaste back on.
        designer.Paste(card.Controls[0], card, CardPasteTypes.Before);
        Assert.Equal("[c],[c],a,b,[c]", Layout(card));
        Assert.Same(panel, card.Controls[0]);
        Assert.True(panel.AllowPaste);
        // Cut b and paste with Replace on a: b takes a's place and a is gone, giving
        // [c],[c],b,[c].
        designer.CutItem(b, card);
        designer.Paste(a, card, CardPasteTypes.Replace);
        Assert.Equal("[c],[c],b,[c]", Layout(card));
        // c leaves the original panel, now first, and lands inside the last panel, giving
        // "[],[c],b,[c,c]".
        designer.CutItem(c, panel);
        designer.Paste(card.Controls[3], card, CardPasteTypes.Inside);
        Assert.Equal("[],[c],b,[c,c]", Layout(card));

        // Drag and drop: into a container, before a container; dropping where the control already is changes nothing.
        designer.MoveControl(card, panel, b);
        designer.MoveControl(card, panel, b);
        Assert.Equal("[b],[c],[c,c]", Layout(card));
        // c is taken out of the last panel and placed before panel at the top level.
        designer.MoveBefore(card, panel, c);
        Assert.Equal("c,[b],[c],[c]", Layout(card));
        // Returns the container that directly holds b.
        Assert.Same(panel, designer.FindCardsParent(card, b));

        List<string> events = [];
        // The select handler receives a Guid and the deselect handler a string, hence the two
        // comparisons.
        designer.OnEditCardControlSelect += id => events.Add("select " + (id == b.ControlId ? "b" : "c"));
        designer.OnEditCardDeselect += id => events.Add("deselect " + (id == b.ControlId.ToString() ? "b" : "c"));
        designer.SelectEditCard(b);
        designer.SelectEditCard(c);
        // Selecting c while b is selected raises the deselect for b before the select for c.
        Assert.Equal(["select b", "deselect b", "select c"], events);

        // Each circuit has its own clipboard.
        designer.CopyItem(b, panel);
        using IServiceScope other = scope.ServiceProvider.GetRequiredService<IServiceScopeFactory>().CreateScope();
        // A new scope from the same provider resolves its own designer with an empty clipboard,
        // while the first still holds b.
        Assert.Null(Get<ICardEditorService>(other).ClipboardItem);
    }

    [Fact]
    public void DataTypesComeFromTheDatabaseAndAreValidated()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        IDataTypeService dataTypes = Get<IDataTypeService>(scope);
        // Loading base entities also reads each mapped column's database info.
        List<BaseEntityEditModel> baseEntities = Get<IBaseEntityEditService>(scope).GetBaseEntityList(Demo);
        BaseEntityEditModel customer = baseEntities.Single(item => item.Name == "Customer");

        // The mapped column of a property of the sample, read when the base entities load.
        Silver.Models.EditModel.Property reference = baseEntities.Single(item => item.Name == "Order").Properties.Property.Single(item => item.BaseEntityPropertyName == "Reference");
        // Reference maps to the existing column OrderReference, nvarchar with length 50.
        Assert.Equal(("OrderReference", "nvarchar", 50, false), (reference.DbColumnInfo.COLUMN_NAME, reference.DbColumnInfo.DATA_TYPE, reference.DbColumnInfo.CHARACTER_MAXIMUM_LENGTH, reference.DbColumnInfo.IsNewColumn));

        // A Customer property whose OleDB column name equals the property name, so the database
        // lookup targets that column of Customer.
        Silver.Models.EditModel.Property Column(string name, string dataType, bool treatAsBoolean = false) => new()
        {
            BaseEntityPropertyName = name, DataType = dataType, TreatAsBoolean = treatAsBoolean, BaseEntity = customer,
            Domain = new Silver.Models.EditModel.Domain { OleDB = new OleDB { DataColumnName = name } }
        };
        // CustomerId exists as the primary key. Region does not exist, so it comes back as a new
        // column, with tinyint for boolean.
        DbColumnInfo id = dataTypes.GetDbDataType(Column("CustomerId", "int"), Demo);
        Assert.Equal(("Customer", "int", true, false), (id.TABLE_NAME, id.DATA_TYPE, id.IsPrimaryKey, id.IsNewColumn));
        DbColumnInfo region = dataTypes.GetDbDataType(Column("Region", "boolean"), Demo);
        Assert.Equal(("tinyint", true), (region.DATA_TYPE, region.IsNewColumn));

        // CreatedOn as datetime matches its column. Active as boolean passes only with
        // TreatAsBoolean, because its column is int. Region has no column info.
        Assert.Equal("Valid type", dataTypes.DataTypeValidation(Column("CreatedOn", "datetime"), Demo));
        Assert.Equal("Valid type", dataTypes.DataTypeValidation(Column("Active", "boolean", true), Demo));
        Assert.Equal("Invalid Type, property Active type: \"boolean\" doesn't match the initial type: \"int\"", dataTypes.DataTypeValidation(Column("Active", "boolean"), Demo));
        Assert.Equal("Data table info is not available", dataTypes.DataTypeValidation(Column("Region", "string"), Demo));

        // A database that cannot be read is reported as an error, not as a table without the column.
        SilverSolution unreadable = new() { Configuration = new() { ID = "unreadable" } };
        // Connection string encrypted with a key generated from the solution ID and pointing into
        // a missing folder; validation must throw a DbException.
        unreadable.Configuration.Domains.OleDB.Add(new() { Identifier = "Demo", ConnectionString = new Silver.Security.Encryptor(Silver.Security.SecurityUtils.GenerateKey("unreadable", 1))
            .Encrypt("Data Source=" + Path.Combine(SampleApplication.Path, "missing", "Demo.db")) });
        Assert.ThrowsAny<System.Data.Common.DbException>(() => dataTypes.DataTypeValidation(Column("CreatedOn", "datetime"), unreadable));
    }

    [Fact]
    public async Task TheActionEditorSuggestsVariablesAndFindsWhereAMethodIsUsed()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IActionEditService editor = Get<IActionEditService>(scope);

        // One incoming variable each of parameter, cascaded and index kind. Suggestions are built
        // from these plus the Customer entity's properties.
        SetVariableAction action = new()
        {
            IncomingVariableMeta = [new ActionVariableMeta { Name = "Tags", Type = ActionVariableTypes.Strings }],
            IncomingCascadedVariablesMeta = [new ActionVariableMeta { Name = "Customer", Type = ActionVariableTypes.BusinessEntity, BusinessEntityName = "Customer" }],
            IncomingIndexVariablesMeta = [new ActionVariableMeta { Name = "Row", Type = ActionVariableTypes.Number }]
        };
        List<string> suggestions = editor.GetSuggestions(Demo, action).Select(item => item.InsertText).ToList();
        Assert.Contains("$$Index:Row$$", suggestions);
        // A Strings parameter offers Count. A cascaded entity offers PrimaryKey, each property's
        // UiValue, and RelativeDateTime for a date property.
        Assert.Contains("$$Parameter:Tags.Count$$", suggestions);
        Assert.Contains("$$Cascaded:Customer.PrimaryKey$$", suggestions);
        Assert.Contains("$$Cascaded:Customer.Properties.City.UiValue$$", suggestions);
        Assert.Contains("$$Cascaded:Customer.Properties.CreatedOn.RelativeDateTime$$", suggestions);
        Assert.Contains("$$Local:ActionName$$", suggestions);
        // Names passed as the third argument are dropped from the suggestions.
        Assert.DoesNotContain("$$Local:ActionName$$", editor.GetSuggestions(Demo, action, ["ActionName"]).Select(item => item.InsertText));

        MethodAction method = new() { ActionId = "m-region", Name = "Region", ReturnVariablesMeta = [new ActionVariableMeta { Name = "Region", Type = ActionVariableTypes.String }] };
        // A method's return variables are suggested as Local tokens.
        Assert.Equal(["$$Local:Region$$"], editor.GetMethodReturnSuggestions(Demo, method).Select(item => item.InsertText));
        // The sample configuration yields exactly these two environment entries and one secret.
        Assert.Equal(["$$Env:CompanyName$$", "$$AppEnv:Region$$"], editor.GetEnvironmentSuggestions().Select(item => item.InsertText));
        Assert.Equal(["$$Secret:ApiKey$$"], editor.GetEnvironmentSecrets().Select(item => item.InsertText));
        Assert.Contains("$$System:NewGuid$$", editor.GetSystemSuggestions().Select(item => item.InsertText));
        // Security suggestions also include the environment entries.
        List<string> security = editor.GetSecuritySuggestions().Select(item => item.InsertText).ToList();
        Assert.Contains("$$Security:FirstName$$", security);
        Assert.Contains("$$Env:CompanyName$$", security);

        // Where the method is used: a user action calls it (through another method), a sub-controller and a property use it.
        MethodCallerAction Caller() => new() { MethodId = method.ActionId, WaitForCompletion = true };
        MethodAction outer = new() { ActionId = "m-outer", Name = "Outer", Action = Caller() };
        UserAction user = new() { ActionId = "u-check", Name = "Check", Action = new MethodCallerAction { MethodId = outer.ActionId } };
        UserAction other = new() { ActionId = "u-other", Name = "Other" };
        // Only direct callers count: outer calls the method, while user reaches it only through
        // outer. GetUsedInMethodActions follows user's calls the other way, giving outer then
        // method.
        Assert.Equal([outer], editor.MethodActionUsedInActions(method, [user, outer, other]));
        Assert.Equal([outer, method], editor.GetUsedInMethodActions(user, [method, outer, other]));
        List<BusinessControllerEditModel> controllers = Get<ISilverControllerEditService>(scope).GetControllersList(Demo);
        List<BusinessEntityEditModel> entities = Get<IBusinessEntityEditService>(scope).GetList(Demo);
        // The first sub-controller of Customer is Orders and the entity's second property is Name;
        // results are keyed by controller or entity name.
        controllers.Single(item => item.Name == "Customer").SubControllers[0].VisibilityMethodAction = Caller();
        entities.Single(item => item.Name == "Customer").BaseEntity[0].Property[1].HideFromUiMethod = Caller();
        Assert.Equal(["Orders"], editor.MethodActionUsedInSubcontrollers(method, controllers)["Customer"]);
        Assert.Equal(["Properties/Name/Attribute"], editor.MethodActionUsedInBusinessProperty(method, entities)["Customer"]);
        SilverDynamicMenus menus = new() { Menus = [new SilverDynamicMenu { Name = "Main", Items = [new SilverMenuItem { EnableMethodAction = Caller() }] }] };
        Assert.Equal(["Main"], editor.MethodActionUsedInDynamicMenu(method, menus));
        // outer is not called by any menu item, so nothing is found.
        Assert.Empty(editor.MethodActionUsedInDynamicMenu(outer, menus));
    }

    [Fact]
    public void TheDependenciesOfAControllerAreScriptedAndThePickListsAreFilled()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        // Silver business entities are loaded before the Customer controller is read, as in the
        // search test.
        Get<ISilverBusinessEntityEditService>(scope).GetList(Demo);
        BusinessControllerEditModel customer = Get<ISilverControllerEditService>(scope).GetController(Demo, "Customer");
        IEntityDependencyService dependencies = Get<IEntityDependencyService>(scope);

        SilverDependencyEditModel tree = dependencies.GetDependencies(Demo, customer, true);
        // Depth-first: each node, then its dependencies in order, so Customer's chain precedes
        // Order's, which is reached through the Orders sub-controller.
        List<string> Flatten(SilverDependencyEditModel node) => [node.Type + " " + node.Name, .. node.Dependencies.SelectMany(Flatten)];
        Assert.Equal(["BusinessController Customer", "SilverBusinessEntity Customer", "BusinessEntity Customer", "BusinessEntityList CustomerList",
            "BaseEntity Customer", "BusinessObject Customer", "BusinessController Order", "SilverBusinessEntity Order", "BusinessEntity Order",
            "BusinessEntityList OrderList", "BaseEntity Order", "BusinessObject Orders"], Flatten(tree));
        // Read after GetDependencies; the scripts cover both the Customer and the Orders tables of
        // that tree.
        string sql = dependencies.GetSqlScript();
        Assert.Contains("CREATE TABLE [dbo].[Customer] (", sql);
        Assert.Contains("[OrderReference] nvarchar(50) NULL", sql);
        Assert.Contains("PRIMARY KEY ([OrderId])", sql);
        string data = dependencies.GetDataScript();
        Assert.Contains("VALUES (1, N'Acme', N'Utrecht', 1,", data);
        Assert.Contains("INSERT INTO [dbo].[Orders]", data);

        IEditorService editor = Get<IEditorService>(scope);
        // The format is set on the live OrderList node and removed in finally, so the shared
        // solution is left as found.
        XmlElement list = (XmlElement)Demo.ConfigurationManager.ConfigurationFile.SelectSingleNode("//BusinessEntityList[@name='OrderList']");
        list.SetAttribute("format", "dd-MM-yyyy");
        try
        {
            // With only this attribute set, the collected formats are exactly this one.
            Assert.Equal(["dd-MM-yyyy"], editor.GetAllFormats(Demo));
        }
        finally
        {
            list.RemoveAttribute("format");
        }
        // Scheduler view items pair a display text with a string value.
        Assert.Contains(editor.GetSchedulerViews(), view => view.Text == "Work Week" && (string)view.Value == "WorkWeek");
    }
}
