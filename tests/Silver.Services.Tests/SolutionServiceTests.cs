/*
 * Checks the solution-level services against the copied sample application, each test starting
 * from a scope made by SampleApplication or by a log-in through UserServiceTests.LogIn. The tests
 * read the current solution, its encrypted settings and start pages. They then change
 * configurations, menus, cards, layouts, notifications and thumbnails through the resolved
 * services. Every scope works on the same copied files and the same cached solution object, so a
 * save in one scope is expected to show in a fresh one. For the same reason, some tests put things
 * back afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.Addons;
using Silver.Models.Layouts;
using Silver.Models.Template;
using Silver.Security;
using Xunit;

namespace Silver.Services.Tests;

// Jobs B: the application and its solutions, start pages, configurations, translations, reports, menus and the
// solution's files.
[Collection(nameof(GlobalConfiguration))]
public class SolutionServiceTests
{
    /// <summary>
    /// Resolves a required service, so a missing registration throws instead of returning null.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task TheApplicationLoadsItsSolutionWithItsSettings()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        ISolutionService solutions = Get<ISolutionService>(scope);
        SilverSolution demo = solutions.GetCurrentSolution();
        // Assert.Same shows that lookups by name and by ID return the one cached solution object,
        // not a fresh load.
        Assert.Same(demo, solutions.GetSolution("demo"));
        Assert.Same(demo, solutions.GetSolutionById("7D7C2F5E-3A52-4C1E-9A57-0C5E7F1D2B10"));
        // An unknown solution name gives null rather than an exception.
        Assert.Null(solutions.GetSolution("Other"));

        SilverSolutionConfiguration configuration = demo.Configuration;
        // The stored connection string is encrypted with a key built from the configuration's ID
        // and 1, so it is only readable after Decrypt.
        Assert.Equal("Provider=SQLOLEDB;Data Source=|DataDirectory|Db/Demo.db",
            new Decryptor(SecurityUtils.GenerateKey(configuration.ID, 1)).Decrypt(Assert.Single(configuration.Domains.OleDB).ConnectionString));
        Assert.Equal("Demo Ltd", Assert.Single(configuration.EnvironmentVariables.Variables).Value);
        Assert.Equal("s3cr3t-api-key", Assert.Single(configuration.EnvironmentSecrets.Variables).Value);
        Assert.Equal("en", demo.ConfigurationManager.Settings.SolutionLanguage);
    }

    [Fact]
    public async Task InternalAndExternalUsersGetTheirOwnStartPage()
    {
        using IServiceScope admin = await UserServiceTests.LogIn("admin", "admin");
        // The start page follows the user type: internal, external and anonymous users each get
        // their own.
        Assert.Equal("/dashboard", Get<ISolutionService>(admin).DefaultPage);
        using IServiceScope eva = await UserServiceTests.LogIn("eva", "welcome");
        Assert.Equal("/portal", Get<ISolutionService>(eva).DefaultPage);
        using IServiceScope anonymous = SampleApplication.CreateScope();
        Assert.Equal("/", Get<ISolutionService>(anonymous).DefaultPage);
    }

    [Fact]
    public async Task SolutionConfigurationsAreReadChangedSavedAndReadAgain()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        ISolutionService solutions = Get<ISolutionService>(scope);
        SilverSolution demo = solutions.GetCurrentSolution();
        SolutionConfigurations configurations = solutions.GetSolutionConfigurations(demo);
        configurations.BusinessEntityCards.Add(new BeCard { Id = "card1", Name = "Customer card" });
        // Saving writes to the shared copy, so the new scope below reads the card back rather than
        // taking it from this scope.
        solutions.SaveSolutionConfigurations(demo, configurations);

        using IServiceScope later = SampleApplication.CreateScope();
        Assert.Equal("Customer card", Assert.Single(Get<ISolutionService>(later).GetSolutionConfigurations(demo).BusinessEntityCards).Name);
    }

    [Fact]
    public async Task TermsAreTranslatedIntoTheUsersLanguageAndReportsComeFromTheTemplate()
    {
        using IServiceScope admin = await UserServiceTests.LogIn("admin", "admin");
        Assert.Equal("Welcome", Get<ILanguageService>(admin).Translate("Welcome"));
        // A term with no translation comes back unchanged.
        Assert.Equal("Unknown", Get<ILanguageService>(admin).Translate("Unknown"));
        ReportInstanceManager reports = Get<ILanguageService>(admin).GetReportInstanceManager();
        Assert.Equal("<Reports><Report name=\"Customers\" /></Reports>", reports.Definitions.Definitions);

        using IServiceScope jan = await UserServiceTests.LogIn("jan", "welcome");
        // The lookup is by key and in the user's own language, so "customers" maps to a different
        // word for this user.
        Assert.Equal("Klanten", await Get<ILanguageService>(jan).TranslateAsync("customers"));
    }

    [Fact]
    public async Task TheBuildingMenuShowsWhatTheUserMaySee()
    {
        using IServiceScope admin = await UserServiceTests.LogIn("admin", "admin");
        BuildingMenuService menu = (BuildingMenuService)Get<IBuildingMenuService>(admin);
        List<Floor> floors = menu.GetFloors();
        // ValidateFloor and ValidateRoom filter by what the signed-in user may see; floors[1] is
        // the Sales floor.
        Assert.Equal(["root", "Sales"], floors.Where(menu.ValidateFloor).Select(f => f.FloorID));
        Assert.Equal(["Orders"], floors[1].Rooms.Where(menu.ValidateRoom).Select(r => r.RoomID));
        // The room's security names the method IsManager; evaluating it records an error and the
        // room is left out, so the list stays the same.
        Room guarded = new() { RoomID = "Guarded", Active = true, InternalAllowed = true, Security = new SecurityConfiguration { Method = "IsManager" } };
        Assert.Equal(["Orders"], floors[1].Rooms.Append(guarded).Where(menu.ValidateRoom).Select(r => r.RoomID));
        Assert.Equal("SilverBuildingMenu.EvaluateSecurity: Basementcall expected", Assert.Single(menu.Errors).Message);
        // Only the root floor is a root link; its controllers are then checked one by one for
        // IsBlank.
        Assert.True(menu.IsRootLink(floors[0]));
        Assert.False(menu.IsRootLink(floors[1]));
        List<ControllerReference> links = menu.GetRootControllers(floors[0]);
        Assert.Equal([false, true], links.Select(menu.IsBlank));
        Assert.Equal(["Customers", "Orders"], menu.GetOmniBoxSearches().Select(s => s.Definition.Attributes["name"].Value));

        using IServiceScope eva = await UserServiceTests.LogIn("eva", "welcome");
        BuildingMenuService external = (BuildingMenuService)Get<IBuildingMenuService>(eva);
        Assert.Equal(["root", "Portal"], external.GetFloors().Where(external.ValidateFloor).Select(f => f.FloorID));
    }

    [Fact]
    public async Task DynamicMenusAreListedAndDeleted()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        SilverSolution demo = Get<ISolutionService>(scope).GetCurrentSolution();
        IDynamicMenuService menus = Get<IDynamicMenuService>(scope);
        // With true, both menus of the demo solution are listed by name.
        Assert.Equal(["Reports", "Tools"], menus.GetList(demo, true).Select(m => m.Name));
        Assert.Equal("Export", menus.GetList(demo)[1].Items.Single().Name);
        // A solution with an empty building has no dynamic menus.
        SilverSolution other = new() { Configuration = new SilverSolutionConfiguration { ID = "other" }, BuildingFile = new() { InnerXml = "<Building />" } };
        Assert.Empty(menus.GetList(other));
        menus.Delete(demo, "Reports");
        Assert.Equal(["Tools"], menus.GetList(demo, true).Select(m => m.Name));
        // The solution object is shared by every scope, so its building configuration is loaded
        // again after the deletion.
        demo.ReloadBuildingConfiguration();
    }

    [Fact]
    public async Task CardsLayoutsIconsSharedStateAndThumbnailsAreKept()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        ICardService cards = Get<ICardService>(scope);
        // The sample starts with no cards, so the first read is empty.
        Assert.Empty(cards.GetSilverCards().BusinessEntityCards);
        await cards.SaveSilverCards(new SilverCards { BusinessEntityCards = [new BeCard { Id = "c1", Name = "Card" }] });
        Assert.Equal("Card", Assert.Single(cards.GetSilverCards(true).BusinessEntityCards).Name);
        // A damaged cards file fails each read, and the next read does not wait forever.
        string cardsFile = Path.Combine(Get<ISolutionService>(scope).GetCurrentSolution().Configuration.ApplicationDirectory, "Cards.json");
        // The file's text is kept so it can be put back once the damaged reads are checked,
        // leaving later reads working.
        string saved = File.ReadAllText(cardsFile);
        File.WriteAllText(cardsFile, "{");
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => cards.GetSilverCards(true));
        // The second read runs on another task and must finish within five seconds; a read that
        // hangs makes Wait return false.
        Assert.True(Task.Run(() => Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => cards.GetSilverCards(true))).Wait(5000));
        File.WriteAllText(cardsFile, saved);
        ILayoutService layouts = Get<ILayoutService>(scope);
        Assert.Empty(layouts.GetSilverLayouts().Layouts);
        await layouts.SaveSilverLayouts(new SilverLayouts { Layouts = [new SilverLayout()] });
        Assert.Single(layouts.GetSilverLayouts(true).Layouts);

        Assert.Contains("fa-solid fa-user", Get<IResourceService>(scope).GetFontAwosomeIcons().Icons);
        // A notification reaches every circuit through the shared state.
        using IServiceScope other = Get<IServiceScopeFactory>(scope).CreateScope();
        NotificationModel received = null;
        Get<ISilverSharedState>(other).OnNotify = (_, notification) => received = notification;
        await Get<INotificationService>(scope).CreateNotification("1", "Order shipped", "Order 7", "/orders/7");
        // received is checked right after the await, so the notification has reached the other
        // scope's handler before CreateNotification completes.
        Assert.Equal("Order shipped", received.Message);

        string userId = Get<IUserService>(scope).GetLoggedInUser().LoggedInUserID.ToString();
        // Nothing is stored for this user yet; bytes saved under the id are read back unchanged.
        Assert.False(RememberedUserThumbnailStore.TryGet(userId, out _));
        Assert.True(RememberedUserThumbnailStore.Save(userId, [1, 2, 3]));
        Assert.True(RememberedUserThumbnailStore.TryGet(userId, out byte[] thumbnail));
        Assert.Equal([1, 2, 3], thumbnail);
        // An id that is not a user id is refused.
        Assert.False(RememberedUserThumbnailStore.Save("not a user id", [1]));
    }
}
