/*
 * Runs compiled YAML flows of the sample solution through the scoped action service and checks
 * their effects through the user's notifications, stored customers, recorded navigations and the
 * action queue. Flow compiles a file from the build output, Run loads a customer by id and passes
 * its data, the current solution and a fresh Guid to RunUserAction, and Toasts flattens
 * notifications into "Title: Message" strings that most assertions read. Page callbacks are
 * subscribed on the same service before a run, so dialogs, forms and loading states are answered
 * by the test in the order the flow raises them. The class sits in the GlobalConfiguration
 * collection, so xUnit does not run it in parallel with that collection's other classes.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Services.ActionFlow;
using Xunit;

namespace Silver.Services.Tests;

// Jobs D: flows of the sample solution run through IActionService, with the page's callbacks set as the app sets them.
[Collection(nameof(GlobalConfiguration))]
public class ActionRuntimeTests
{
    /// <summary>
    /// GetRequiredService throws when the service is not registered, so a missing registration
    /// fails the test at this point rather than later with a null.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Each call reads and compiles the file anew, so a test that runs a flow twice or changes one
    /// (SingleRun, DisplayLabel) gets its own action tree.
    /// </summary>
    internal static IAction Flow(IServiceScope scope, string file) =>
        Get<IActionFlowCompiler>(scope).Compile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", file))).Action;

    /// <summary>
    /// Notifications pile up over the logged-in session, so callers check with Contains or filter
    /// by a title prefix instead of comparing the whole list.
    /// </summary>
    internal static List<string> Toasts(IServiceScope scope) =>
        Get<IUserService>(scope).GetLoggedInUser().Notifications.Select(n => n.Title + ": " + n.Message).ToList();

    /// <summary>
    /// The cast throws for any action that is not a UserAction. The customer is read before the run
    /// starts, and customerId defaults to "1".
    /// </summary>
    private static async Task Run(IServiceScope scope, IAction flow, string customerId = "1") =>
        await Get<IActionService>(scope).RunUserAction(Get<ISolutionService>(scope).GetCurrentSolution(), (UserAction)flow,
            (await Get<IControllerService>(scope).GetSbeAsync("Customer", customerId)).Data, Guid.NewGuid());

    // The editor gives a loop the variables of its current item; the compact form has none.
    private static void Index(IAction flow, string loop, string name, ActionVariableTypes type, string variable) =>
        flow.GetChildrenOfType<LoopAction>().Single(action => action.Name == loop).OutgoingIndexVariablesMeta.Add(
            new ActionVariableMeta { ID = loop + ":" + name, Name = name, LocalName = name, Variable = variable, Type = type });

    /// <summary>
    /// Both Index calls must come before Run, because the flow reads "branch" and "row" as the
    /// loops' current item.
    /// </summary>
    [Fact]
    public async Task AnEntityFlowCreatesUpdatesReadsListsLoopsAndDeletes()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IAction flow = Flow(scope, "entity-flow.yaml");
        // The list loop's item is exposed as a business entity named "branch".
        Index(flow, "EachBranch", "branch", ActionVariableTypes.BusinessEntity, "BusinessEntityVariable");
        // The table loop's item is exposed as the literal value of the row's Name column, under
        // the name "row".
        Index(flow, "EachRow", "row", ActionVariableTypes.LiteralValue, "Name");
        await Run(scope, flow);

        // Created in the customer's city, moved, read back; two branches listed and deactivated, their names collected by
        // the list loop; the table loop continues until its third row and breaks; the list is deleted; a missing customer
        // is not deleted.
        Assert.Contains("Moved: Branch in Haarlem", Toasts(scope));
        // The whole summary is one toast, so a change to the list order, the loop count or the
        // break row changes this string.
        Assert.Contains("Summary: Branch;Shop;Acme,Branch,Globex, 3 of 2 False Customer  was not found.", Toasts(scope));
        // No Customer with the city the flow moved to is left, so the records the flow created are
        // gone before later tests read the seeded data.
        Assert.Empty(await Get<IControllerService>(scope).GetSbelAsync("Customer", [new SearchFieldModel { PropertyName = "City", Operator = "EQ", Value = "Haarlem" }]));
    }

    [Fact]
    public async Task AUserFlowAsksConfirmsEditsInFormsAndNavigates()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IActionService actions = Get<IActionService>(scope);
        IControllerService controllers = Get<IControllerService>(scope);
        // The callbacks append here in the order the flow raises them, so the assertions on it
        // check order as well as content.
        List<string> seen = new();
        // The handlers read these flags each time they run, so a test changes the answers between
        // runs without subscribing again.
        bool giveCity = true, confirm = true;
        // Trim drops the trailing space when the text is empty, which gives the final "loading
        // False" entry.
        actions.OnLoading += (on, text, _, _) => seen.Add($"loading {on} {text}".Trim());
        actions.OnRefreshRequest += () => seen.Add("refresh");
        actions.OnInputActionRequest += (_, input, answer, _) =>
        {
            // The first input parameter is filled before the answer is set, so the flow reads the
            // city as soon as it resumes; a false answer cancels the input.
            input.InputParameters[0].InputValue = "Delft";
            answer.SetResult(giveCity);
        };
        actions.OnConfirmActionRequest += (dialog, answer, _) =>
        {
            // Title and Message are read through Result, so both must be finished by the time the
            // dialog is raised.
            seen.Add(dialog.Title.Result + " " + dialog.Message.Result);
            answer.SetResult(confirm);
        };
        // Stands in for the page's form: it saves the entity itself, inserting for CreateEntity
        // and updating otherwise, and then answers Success with the form as the result object.
        actions.OnSbeFormSubmit += async (_, request, answer, _) =>
        {
            SilverBusinessEntity form = (SilverBusinessEntity)request.Parameters["SilverBusinessEntity"];
            seen.Add(request.ActionName + " in " + form.Data.Property("City").Value);
            // ??= sets a name only when the form left it null, which gives the created record the
            // name "Contact" that the check below searches for.
            form.Data.Property("Name").Value ??= "Contact";
            await (request.ActionName == "CreateEntity" ? controllers.InsertSbeAsync(form.Data) : controllers.UpdateSbeAsync(form.Data));
            answer.SetResult(new SilverActionResult { Result = SilverActionResult.SilverActionsResults.Success, ResultObject = form });
        };

        // Customer "2" is the subject here; the later runs of this test use the same customer.
        await Run(scope, Flow(scope, "ui-flow.yaml"), "2");
        // One update and one create, both in the city the input gave, then a refresh, with the
        // loading state opened and closed around the flow.
        Assert.Equal(["loading True Working", "Move? Move to Delft?", "UpdateEntity in Delft", "CreateEntity in Delft", "refresh", "loading False"], seen);
        Assert.Contains("Planned: 01/08/2026 09:00:00 True 2 Contact 5 False", Toasts(scope));
        // The update made by the form handler is stored, not only shown.
        Assert.Equal("Delft", (await controllers.GetSbeAsync("Customer", "2")).Data.Property("City").Value);
        // The contact the flow created through the form is deleted again within the same run.
        Assert.Empty(await controllers.GetSbelAsync("Customer", [new SearchFieldModel { PropertyName = "Name", Operator = "EQ", Value = "Contact" }]));
        // The cast throws unless the scope's NavigationManager is a RecordingNavigationManager.
        RecordingNavigationManager navigation = (RecordingNavigationManager)Get<NavigationManager>(scope);
        Assert.Equal(["customers/Globex"], navigation.Navigations);

        // Declined: the confirm's cancel branch alerts; a cancelled input reloads the page.
        seen.Clear();
        // With confirm false the form handler never runs, so nothing is saved and no refresh is
        // requested.
        confirm = false;
        await Run(scope, Flow(scope, "ui-flow.yaml"), "2");
        // The cancel branch raises no form and no refresh; its alert text shows up as the confirm
        // dialog's title and message.
        Assert.Equal(["loading True Working", "Move? Move to Delft?", "Kept Nothing changed", "loading False"], seen);
        // The navigation list is not cleared, so the reload entry follows the navigation of the
        // first run.
        giveCity = false;
        await Run(scope, Flow(scope, "ui-flow.yaml"), "2");
        Assert.Equal(["customers/Globex", "reload customers/Globex"], navigation.Navigations);
    }

    /// <summary>
    /// Saved actions are found through the solution's lists, as the app would find them, rather
    /// than run from the compiled object.
    /// </summary>
    [Fact]
    public async Task EventAndBackgroundActionsRunFromTheSolutionsConfiguration()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IActionService actions = Get<IActionService>(scope);
        IControllerService controllers = Get<IControllerService>(scope);
        SilverSolution demo = Get<ISolutionService>(scope).GetCurrentSolution();
        await actions.SaveAction(demo, Flow(scope, "event-customer.yaml"));
        BackgroundAction nightly = (BackgroundAction)Flow(scope, "background-customer.yaml");
        await actions.SaveAction(demo, nightly);

        // Single throws unless exactly one background action is named Nightly, so saving it twice
        // would fail here.
        await actions.RunBackgroundAction(demo, actions.GetBackgroundActions(demo).Single(action => action.Name == "Nightly"));
        // The background run is expected to have created one Customer named Nightly; Single throws
        // for none or several.
        SilverBusinessEntity created = (await controllers.GetSbelAsync("Customer", [new SearchFieldModel { PropertyName = "Name", Operator = "EQ", Value = "Nightly" }])).Single();
        // The afterUpdate event on the created record gives the one Moved toast.
        await actions.RunEventAction(demo, created, "afterUpdate");
        // The same event on customer "1" must add no Moved toast, so the filter below finds
        // exactly one.
        await actions.RunEventAction(demo, await controllers.GetSbeAsync("Customer", "1"), "afterUpdate");
        Assert.Equal(["Moved: Nightly to Zwolle"], Toasts(scope).Where(toast => toast.StartsWith("Moved")));
        // The created record is deleted so the seeded customers are unchanged for other tests.
        await controllers.DeleteSbeAsync(created.Data);
    }

    /// <summary>
    /// Both rules are evaluated for customers "1", "2" and "3", and two handlers then show that a
    /// run checks them itself.
    /// </summary>
    [Fact]
    public async Task AUserActionRunsOnlyWhereItIsVisibleAndEnabled()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IActionService actions = Get<IActionService>(scope);
        IControllerService controllers = Get<IControllerService>(scope);
        SilverSolution demo = Get<ISolutionService>(scope).GetCurrentSolution();
        UserAction archive = (UserAction)Flow(scope, "guarded-flow.yaml");
        IBusinessEntity acme = (await controllers.GetSbeAsync("Customer", "1")).Data, globex = (await controllers.GetSbeAsync("Customer", "2")).Data,
            initech = (await controllers.GetSbeAsync("Customer", "3")).Data;
        // One entry per customer, in the order of the loop below.
        List<bool> visible = [], enabled = [];
        // The enable rule may also name the entity's property on its right side.
        archive.EnableConstraints.Constraint.Add(new() { PropertyParameter = new() { Value = "Utrecht" }, Operator = archive.EnableConstraints.Constraint[0].Operator, DataType = "string",
            PropertyValueParameter = new() { ParameterType = Silver.Models.SilverModels.SilverParameterType.SbeProperty, Value = "City" } });
        // Expected: visible for the first two customers, enabled only for the first, since the
        // second fails the extra city rule.
        foreach (IBusinessEntity customer in new[] { acme, globex, initech })
        {
            visible.Add(await actions.EvaluateUserActionVisibility(demo, archive, customer));
            enabled.Add(await actions.EvaluateUserActionEnable(demo, archive, customer));
        }

        Assert.Equal([true, true, false], visible);
        Assert.Equal([true, false, false], enabled);

        // Each handler gets its own Guid, so its TaskCompleted and DisplayLabel describe only its
        // own run.
        ActionHandler hidden = actions.GetNewActionHandler(Guid.NewGuid()), shown = actions.GetNewActionHandler(Guid.NewGuid());
        // Customer "3" is not visible, so the run finishes without evaluating a display label.
        await hidden.RunUserAction(demo, (UserAction)Flow(scope, "guarded-flow.yaml"), initech);
        await shown.RunUserAction(demo, (UserAction)Flow(scope, "guarded-flow.yaml"), acme);
        Assert.True(hidden.TaskCompleted);
        Assert.Null(hidden.DisplayLabel);
        // The label is evaluated only for the customer the action runs on.
        Assert.Equal("Archive Acme", shown.DisplayLabel);
        Assert.Equal(["Archived: Archived"], Toasts(scope).Where(toast => toast.StartsWith("Archived")));
    }

    [Fact]
    public async Task ActionsAreSavedCopiedImportedExportedValidatedAndListed()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IActionService actions = Get<IActionService>(scope);
        SilverSolution demo = Get<ISolutionService>(scope).GetCurrentSolution();
        UserAction archive = (UserAction)Flow(scope, "guarded-flow.yaml");
        await actions.SaveAction(demo, archive);
        IAction copy = await actions.SaveAs(demo, actions.GetUserActions(demo, "Customer").Single(action => action.Name == "Archive"), "Archive copy");
        Assert.NotEqual(archive.ActionId, copy.ActionId);
        Assert.False(((UserAction)copy).Published);
        Assert.Equal(["Archive", "Archive copy"], actions.GetUserActions(demo, "Customer").Select(action => action.Name).Where(name => name.StartsWith("Archive")));
        IAction clone = actions.CloneAction(archive);
        Assert.Equal("Archive", clone.Name);
        Assert.Empty(clone.GetAllChildActions().Select(action => action.ActionId).Intersect(archive.GetAllChildActions().Select(action => action.ActionId)));
        clone.Name = "Archive clone";
        await actions.SaveAction(demo, clone);
        Assert.Equal(["Archive", "Archive copy", "Archive clone"], actions.GetUserActions(demo, "Customer").Select(action => action.Name).Where(name => name.StartsWith("Archive")));

        // A zip of actions is read back; importing an existing action needs overwrite.
        string zip = Path.Combine(SampleApplication.Path, "actions.zip");
        File.WriteAllBytes(zip, await actions.ConvertToJsonListData([archive, copy]));
        List<string> files = actions.ExtractJsonFiles(zip);
        Assert.Equal([archive.ActionId, copy.ActionId], actions.ConvertJsonFilesToAction(files).Select(action => action.ActionId));
        string json = files[1];
        Assert.Equal("Action already exists", (await actions.ImportAction(demo, json)).Errors.Single().Message);
        Assert.Equal(SilverActionResult.SilverActionsResults.Success, (await actions.ImportAction(demo, json, overwrite: true)).Result);

        // A published action with errors is not saved.
        archive.TargetController = null;
        Assert.NotEmpty(actions.ValidateAction(demo, archive));
        await Assert.ThrowsAsync<InvalidOperationException>(() => actions.SaveAction(demo, archive));

        await actions.SaveAction(demo, Flow(scope, "double-method.yaml"));
        Assert.Contains("Numbers", actions.GetMethodActionsGroupList(demo));
        Assert.Contains(actions.GetActionsGroupNames([.. actions.GetUserActions(demo, "Customer"), .. actions.GetMethodActions(demo)]), group => group.Text == "Numbers");
    }

    // The circuit Blazor would hand the circuit handler: only its id is read.
    private static Circuit Circuit(string id)
    {
        // The circuit is built without constructors: the objects are left uninitialized and only
        // the private fields that lead to the id are set. When a field name is not found, GetField
        // returns null and SetValue throws.
        const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
        Type hostType = typeof(Circuit).Assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitHost");
        Type idType = typeof(Circuit).Assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitId");
        object host = RuntimeHelpers.GetUninitializedObject(hostType);
        // The backing field of the host's CircuitId property gets a CircuitId made from two
        // strings; the second one is the id the handler compares.
        hostType.GetField("<CircuitId>k__BackingField", field).SetValue(host, Activator.CreateInstance(idType, "secret", id));
        Circuit circuit = (Circuit)RuntimeHelpers.GetUninitializedObject(typeof(Circuit));
        // Circuit reads its id through this host field.
        typeof(Circuit).GetField("_circuitHost", field).SetValue(circuit, host);
        return circuit;
    }

    /// <summary>
    /// A flow that waits at its input dialog is cancelled from the queue, fails outside its
    /// actions, and is cancelled when its circuit goes down; each time it must leave the queue.
    /// </summary>
    [Fact]
    public async Task ARunningFlowIsQueuedAndCancelledByTheUserOrByItsCircuitGoingDown()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IActionService actions = Get<IActionService>(scope);
        IActionQueueService queue = Get<IActionQueueService>(scope);
        Silver.BusinessControllers.SilverUserSession user = Get<IUserService>(scope).GetLoggedInUser();
        // Completes when the flow reaches its input request. The handler never answers, so the
        // flow stays queued until it is cancelled.
        TaskCompletionSource asked = new();
        List<string> seen = new();
        // TrySetResult does not throw when the input is requested again.
        actions.OnInputActionRequest += (_, _, _, _) => asked.TrySetResult();
        actions.OnConfirmActionRequest += (_, answer, _) => seen.Add("confirm");
        // The flow's handler is tied to this circuit id, which the circuit built below brings
        // down.
        Get<CircuitContext>(scope).CircuitId = "circuit-1";
        UserAction visit = (UserAction)Flow(scope, "ui-flow.yaml");

        // Not awaited: the run blocks at the input request while the test works on the queue.
        Task running = Run(scope, visit, "2");
        await asked.Task;
        // Single shows that exactly one handler for this user, action and customer "2" is active.
        ActionHandler handler = (await queue.GetUsersActiveActions(user, visit.ActionId, "2")).Single();
        await queue.CancelAction(handler);
        // WaitAsync throws a TimeoutException if cancelling does not end the run within 20
        // seconds.
        await running.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(handler.TaskCompleted);
        Assert.Empty(await queue.GetUsersActiveActions(user));

        // A flow that fails outside its actions (a display label of a kind the handler does not evaluate) leaves the queue too.
        UserAction labelled = (UserAction)Flow(scope, "ui-flow.yaml");
        // A Url display label makes the handler throw NotImplementedException before any action
        // runs.
        labelled.DisplayLabel.ParameterType = Silver.Models.SilverModels.SilverParameterType.Url;
        await Assert.ThrowsAsync<NotImplementedException>(() => Run(scope, labelled, "2"));
        Assert.Empty(await queue.GetUsersActiveActions(user));

        // A single-run action belongs to its circuit: the circuit going down cancels it.
        visit.SingleRun = true;
        // The old source has already completed, so a new one is needed to wait for the next input
        // request.
        asked = new();
        running = Run(scope, visit, "2");
        await asked.Task;
        // The handler registered in the scope's CircuitHandler services; Single throws if none or
        // several are of this type.
        AppCircuitHandler circuits = scope.ServiceProvider.GetServices<CircuitHandler>().OfType<AppCircuitHandler>().Single();
        await circuits.OnConnectionDownAsync(Circuit("circuit-1"), CancellationToken.None);
        await running.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Empty(await queue.GetUsersActiveActions(user));
        // No run got past its input, so the confirm callback never fired.
        Assert.Empty(seen);
    }

    /// <summary>
    /// The failing action's toast names it, and the toast that a later step would raise is absent.
    /// </summary>
    [Fact]
    public async Task AFailedActionWithCancelOnErrorStopsTheFlowWithANotification()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        await Run(scope, Flow(scope, "failing-flow.yaml"));
        Assert.Contains(Toasts(scope), toast => toast.StartsWith("Action:MoveGhost cancelled due to internal error"));
        Assert.DoesNotContain(Toasts(scope), toast => toast.StartsWith("Unreached"));
    }
}
