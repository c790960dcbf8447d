using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Silver.Core;
using Silver.Services;

namespace Silver.Services.Tests;

// The sample application (Data/app) copied once to a temp folder, its databases made from Db/*.sql, its mail sent to
// a loopback SMTP sink; and a host that registers the services as the app does.
public static class SampleApplication
{
    /// <summary>
    /// Declared before Path because static initializers run in textual order and Create reads
    /// Mail.Port.
    /// </summary>
    public static readonly SmtpSink.SmtpSink Mail = new();

    public static readonly string Path = Create();

    private static string Create()
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "silver-app-" + Guid.NewGuid().ToString("N"));
        string source = System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "app");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = System.IO.Path.Combine(path, System.IO.Path.GetRelativePath(source, file));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            File.Copy(file, target);
        }

        foreach (string script in Directory.GetFiles(System.IO.Path.Combine(path, "Db"), "*.sql"))
        {
            using SqliteConnection connection = new("Data Source=" + System.IO.Path.ChangeExtension(script, ".db"));
            connection.Open();
            using SqliteCommand command = new(File.ReadAllText(script), connection);
            command.ExecuteNonQuery();
        }

        string applicationXml = System.IO.Path.Combine(path, "Xml", "SilverApplication.xml");
        // Only the exact text port="2525" is rewritten to the sink's port.
        File.WriteAllText(applicationXml, File.ReadAllText(applicationXml).Replace("port=\"2525\"", $"port=\"{Mail.Port}\""));
        // This is process-wide state; the test classes share the GlobalConfiguration xUnit
        // collection, so xUnit does not run them in parallel.
        GlobalConfiguration.Instance.PhysicalApplicationPath = path;
        return path;
    }

    // A loopback HTTP server on a free port (the stand-in of an outside server): handle(context, its body) answers each
    // request; the part of handle before its first await runs in the order the requests arrive.
    public static HttpListener Serve(Func<HttpListenerContext, string, Task<(int Status, string Body)>> handle, out string address)
    {
        // Port 0 lets the system pick a free port, which is released again for HttpListener to
        // take.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        HttpListener listener = new();
        listener.Prefixes.Add(address + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // handle runs inline, so the next request is accepted only after it returns its
                // task; the reply is awaited on its own task so a pending reply does not hold up
                // later requests.
                Task<(int Status, string Body)> reply = handle(context, body);
                _ = Task.Run(async () =>
                {
                    (int status, string text) = await reply;
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                    context.Response.Close();
                });
            }
        });
        return listener;
    }

    // A scope of a host with both registrations, its circuit's NavigationManager initialised as Blazor does.
    public static IServiceScope CreateScope(IServiceCollection registered = null)
    {
        // Reading the static field forces the copy and the GlobalConfiguration setup to happen
        // before the host is built.
        _ = Path;
        WebApplicationBuilder builder = WebApplication.CreateBuilder(["--hostBuilder:reloadConfigOnChange=false"]);
        // UserServiceTests signs an expired token with this exact text.
        builder.Configuration["SilverJwtSecret"] = "a test secret that is long enough for HS256 signing";
        builder.Configuration["SolutionVariables:Variables:0:Name"] = "Region";
        builder.Configuration["SolutionVariables:Variables:0:Value"] = "EU";
        builder.Configuration["TempFiles:RootPath"] = System.IO.Path.Combine(Path, "TempFiles");
        builder.Configuration["SilverMcpAuthentication:Issuer"] = "https://silver.test";
        builder.Configuration["SilverMcpAuthentication:Clients:0:ClientId"] = "inspector";
        builder.Configuration["SilverMcpAuthentication:Clients:0:RedirectUris:0"] = "http://127.0.0.1:7777/callback";
        builder.Configuration["SilverMcpAuthentication:Clients:1:ClientId"] = "desktop";
        builder.Configuration["SilverMcpAuthentication:Clients:1:RedirectUris:0"] = "https://desktop.test/callback";
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // Added after the Razor components, so it is the registration resolved for
        // NavigationManager.
        builder.Services.AddScoped<NavigationManager, RecordingNavigationManager>();
        builder.Services.UseEditorServices();
        builder.Services.UseRuntimeServices();
        builder.Services.AddActionFlowDataCollection();
        // The same registrations go into the caller's collection so it can list them; null skips
        // this.
        registered?.UseEditorServices();
        registered?.UseRuntimeServices();
        registered?.AddActionFlowDataCollection();
        IServiceScope scope = builder.Build().Services.CreateScope();
        ((IHostEnvironmentNavigationManager)scope.ServiceProvider.GetRequiredService<NavigationManager>()).Initialize("http://localhost/", "http://localhost/");
        return scope;
    }
}

// The circuit's NavigationManager as a page sees it: navigations (and forced reloads) are recorded instead of sent to a browser.
public class RecordingNavigationManager : NavigationManager, IHostEnvironmentNavigationManager
{
    public List<string> Navigations { get; } = new();

    void IHostEnvironmentNavigationManager.Initialize(string baseUri, string uri) => Initialize(baseUri, uri);

    /// <summary>
    /// Uri is set before recording so the path is the new location: with the base set in
    /// CreateScope, a forced navigation to /orders/7 records "reload orders/7". No LocationChanged
    /// event is raised.
    /// </summary>
    protected override void NavigateToCore(string uri, NavigationOptions options)
    {
        Uri = ToAbsoluteUri(uri).ToString();
        Navigations.Add((options.ForceLoad ? "reload " : "") + ToBaseRelativePath(Uri));
    }
}
