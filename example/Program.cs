// The library's example: register the services as the app's host does, compile a small action flow, print its canonical
// YAML and hash; then load the sample application, log a user in, print the solution's start page and the user's roles,
// read and update a customer, and run a user action flow of the sample solution on it.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Silver.Core;
using Silver.Models.ViewModels;
using Silver.Services;
using Silver.Services.ActionFlow;

ServiceCollection services = new();
services.UseEditorServices();
using ServiceProvider provider = services.BuildServiceProvider();

IActionFlowCompiler compiler = provider.GetRequiredService<IActionFlowCompiler>();
string yaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "flow.yaml"));
ActionFlowCompilationResult result = compiler.Compile(yaml);

Console.WriteLine($"Compiled '{result.Action.Name}': valid = {result.IsValid}");
Console.Write(result.CanonicalYaml);
Console.WriteLine($"Semantic hash: {result.SemanticHash}");

// The sample application's databases, made afresh from their SQL scripts; its saved actions removed.
string application = Path.Combine(AppContext.BaseDirectory, "app");
File.Delete(Path.Combine(application, "Xml", "Demo.json"));
foreach (string script in Directory.GetFiles(Path.Combine(application, "Db"), "*.sql"))
{
    File.Delete(Path.ChangeExtension(script, ".db"));
    using SqliteConnection connection = new("Data Source=" + Path.ChangeExtension(script, ".db"));
    connection.Open();
    new SqliteCommand(File.ReadAllText(script), connection).ExecuteNonQuery();
}

GlobalConfiguration.Instance.PhysicalApplicationPath = application;
WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Configuration["SilverJwtSecret"] = "the example's secret, long enough for HS256 signing";
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.UseRuntimeServices();
using WebApplication host = builder.Build();
using IServiceScope scope = host.Services.CreateScope();
((IHostEnvironmentNavigationManager)scope.ServiceProvider.GetRequiredService<NavigationManager>()).Initialize("http://localhost/", "http://localhost/");

IUserService users = scope.ServiceProvider.GetRequiredService<IUserService>();
await users.Login(new LoginViewModel { UserName = "admin", Password = "admin" }, "http", "127.0.0.1");
Console.WriteLine($"Logged in to {users.GetLoggedInUser().CurrentSolution} as admin");
Console.WriteLine($"Start page: {scope.ServiceProvider.GetRequiredService<ISolutionService>().DefaultPage}");
Console.WriteLine($"Roles: {string.Join(", ", users.GetUserRoles().Select(role => role.Data.Property("Code").ValueToString))}");

// Business data: read a customer, change its city and read it again.
IControllerService controllers = scope.ServiceProvider.GetRequiredService<IControllerService>();
var customer = await controllers.GetSbeAsync("Customer", "1");
Console.WriteLine($"Customer 1: {customer.Data.DisplayText} in {customer.Data.Property("City").Value}");
customer.Data.Property("City").Value = "Leiden";
await controllers.UpdateSbeAsync(customer.Data, suppressNotification: true);
Console.WriteLine($"Customer 1 now in {(await controllers.GetSbeAsync("Customer", "1")).Data.Property("City").Value}");

// An action flow: saved into the solution, found among the customer's user actions and run on the customer as a page runs it.
IActionService actions = scope.ServiceProvider.GetRequiredService<IActionService>();
var demo = scope.ServiceProvider.GetRequiredService<ISolutionService>().GetCurrentSolution();
await actions.SaveAction(demo, compiler.Compile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "relocate.yaml"))).Action);
var relocate = actions.GetUserActions(demo, "Customer").Single();
await actions.RunUserAction(demo, relocate, customer.Data, Guid.NewGuid());
var report = users.GetLoggedInUser().Notifications.Last();
Console.WriteLine($"Ran '{relocate.Name}': {report.Title}, {report.Message}");
