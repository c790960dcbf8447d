/*
 * Runs flows that leave the process against the sample application: sending mail, calling web
 * services, and calling other methods. SaveFlow compiles a file from Data/flows, optionally with
 * one text replacement, and stores it in the current solution's actions. RunMethod then runs it by
 * ID and maps the returned values by name. Each test checks the mail captured by
 * SampleApplication.Mail, the requests seen by a loopback HTTP server, or the "child"
 * notifications the child flow posts. That requires a scope logged in as admin.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Services.ActionFlow;
using Xunit;

namespace Silver.Services.Tests;

// Jobs D: flows that reach outside (mail, web services), call methods and return values, run through the registered
// services on the sample application.
[Collection(nameof(GlobalConfiguration))]
public class ActionIntegrationTests
{
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    // Compiles Data/flows/<flow> and saves it into the solution's actions; returns its id.
    private static string SaveFlow(IServiceScope scope, string flow, string find = "\n", string replace = "\n")
    {
        // The default replacement of "\n" with "\n" changes nothing. Callers use it to switch
        // enableCache or to put the child method's ID in place of CHILD.
        string yaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", flow)).Replace(find, replace);
        IAction action = Get<IActionFlowCompiler>(scope).Compile(yaml).Action;
        ISolutionService solutions = Get<ISolutionService>(scope);
        SolutionConfigurations configurations = solutions.GetSolutionConfigurations(solutions.GetCurrentSolution());
        configurations.Actions.Add(action);
        // Saving the configurations is what lets RunMethodAction find the flow by its ActionId.
        solutions.SaveSolutionConfigurations(solutions.GetCurrentSolution(), configurations);
        return action.ActionId;
    }

    /// <summary>
    /// A null run result gives null rather than a dictionary. ToDictionary throws if two return
    /// values share a name.
    /// </summary>
    private static async Task<Dictionary<string, object>> RunMethod(IServiceScope scope, string methodId, params (string Name, object Value, ActionVariableTypes Type)[] inputs)
    {
        ReturnAction result = await Get<IActionService>(scope).RunMethodAction(Get<ISolutionService>(scope).GetCurrentSolution(), methodId,
            inputs.Select(i => new ActionVariable(null, i.Name, i.Value, i.Type)).ToList());
        return result?.ReturnResults.ToDictionary(r => r.Name, r => r.Variable);
    }

    [Fact]
    public async Task AMethodMailsAFileItLoadedComputesWaitsAndReturnsEachKindOfValue()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        string report = Path.Combine(SampleApplication.Path, "report.txt");
        File.WriteAllText(report, "Revenue: 42");
        SilverBusinessEntity acme = await Get<IControllerService>(scope).GetSbeAsync("Customer", "1");
        string methodId = SaveFlow(scope, "integr-mail.yaml");
        // Messages already in the sink are skipped, so only this run's mail is considered.
        int before = SampleApplication.Mail.Messages.Count;

        DateTime start = DateTime.UtcNow;
        Dictionary<string, object> results = await RunMethod(scope, methodId,
            ("path", report, ActionVariableTypes.String), ("to", "boss@demo.local", ActionVariableTypes.String),
            ("customer", acme.Data, ActionVariableTypes.BusinessEntity));
        // The flow waits before returning, so a run shorter than one second means the wait was
        // skipped.
        Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(1));

        SmtpSink.ReceivedMail mail = SampleApplication.Mail.Messages.Skip(before).Single(m => m.To.Contains("boss@demo.local"));
        Assert.Equal("reports@demo.local", mail.From);
        Assert.Contains("Subject: Monthly report", mail.Data);
        Assert.Contains("report.txt", mail.Data);
        // The attachment's content appears base64-encoded in the raw message data.
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Revenue: 42")), mail.Data);

        Assert.Equal(true, results["sent"]);
        // 8π rounds to 25.13, so the expected area is 125.13, compared to six decimal places.
        Assert.Equal(Math.Round(8 * Math.PI, 2) + 100, Convert.ToDouble(results["area"]), 6);
        Assert.Equal("REPORT for Acme", results["label"]);
        // Assert.Same requires that the business entity comes back as the very object passed in.
        Assert.Same(acme.Data, results["customer"]);

        // A refused delivery reaches the next action as a failed send.
        SampleApplication.Mail.FailNextDelivery = true;
        // The run uses the same inputs as before; only the delivery outcome differs.
        results = await RunMethod(scope, methodId, ("path", report, ActionVariableTypes.String), ("to", "boss@demo.local", ActionVariableTypes.String),
            ("customer", acme.Data, ActionVariableTypes.BusinessEntity));
        Assert.Equal(false, results["sent"]);
    }

    /// <summary>
    /// The child flow posts notifications titled "child" reporting its n and flag; they are
    /// returned in the order they were added.
    /// </summary>
    private static List<string> Toasts(IServiceScope scope) =>
        Get<IUserService>(scope).GetLoggedInUser().Notifications.Where(n => n.Title == "child").Select(n => n.Message).ToList();

    [Fact]
    public async Task AMethodCallerWaitsForItsMethodOrLetsItRunDetached()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        // The cache is turned off, so each call runs and toasts. The parent then gets the child's
        // ID in place of CHILD.
        string child = SaveFlow(scope, "integr-child.yaml", "enableCache: true", "enableCache: false");
        string parent = SaveFlow(scope, "integr-caller.yaml", "CHILD", child);

        // Input 3 reaches the child as n=4 and comes back as 8. The second toast comes from the
        // detached call with n=100.
        Dictionary<string, object> results = await RunMethod(scope, parent, ("n", 3, ActionVariableTypes.Number));
        Assert.Equal(8.0, Convert.ToDouble(results["doubled"]));
        Assert.Equal(true, results["flag"]);
        // The detached call has completed when the parent's run ends.
        Assert.Equal(["n=4 flag=True", "n=100 flag=False"], Toasts(scope));
    }

    [Fact]
    public async Task AMethodsResultsAreCachedPerInputWhenItsCacheIsOn()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        // Each pass saves a fresh child with the cache on, then off, and counts its toasts.
        foreach (bool cache in new[] { true, false })
        {
            string child = SaveFlow(scope, "integr-child.yaml", "enableCache: true", "enableCache: " + cache.ToString().ToLower());
            List<Dictionary<string, object>> results = new();
            // With the cache on, the second call with n=2 returns the stored 4 without running, so
            // only two toasts appear.
            foreach (double n in new[] { 2.0, 2.0, 5.0 })
            {
                results.Add(await RunMethod(scope, child, ("n", n, ActionVariableTypes.Number), ("flag", false, ActionVariableTypes.Boolean),
                    ("note", null, ActionVariableTypes.String)));
            }

            Assert.Equal([4.0, 4.0, 10.0], results.Select(r => Convert.ToDouble(r["doubled"])));
            Assert.Equal(cache ? ["n=2 flag=False", "n=5 flag=False"] : ["n=2 flag=False", "n=2 flag=False", "n=5 flag=False"], Toasts(scope));
            // Clearing the notifications keeps the first pass's toasts out of the second pass's
            // count.
            Get<IUserService>(scope).GetLoggedInUser().Notifications.Clear();
        }
    }

    // A loopback HTTP server answering with handle(request, its body, its number for that path); paths under /slow answer
    // after 3 s.
    private static HttpListener Serve(Func<HttpListenerRequest, string, int, (int Status, string Body)> handle, out string address)
    {
        // Counts requests per path. The lock guards the dictionary because requests can be handled
        // concurrently.
        Dictionary<string, int> counts = new();
        return SampleApplication.Serve(async (context, body) =>
        {
            string path = context.Request.Url.AbsolutePath;
            int count;
            lock (counts)
            {
                // The first request on a path gets count 1, which is what the /price case uses to
                // fail only once.
                counts[path] = count = counts.GetValueOrDefault(path) + 1;
            }

            (int Status, string Body) reply = handle(context.Request, body, count);
            // The reply is computed, and the call recorded, before the delay. A request that times
            // out is therefore still counted.
            if (path.StartsWith("/slow"))
            {
                await Task.Delay(3000);
            }

            return reply;
        }, out address);
    }

    [Fact]
    public async Task AWebServiceIsCalledWithGetAndPostRetriedOnA5xxAndTimedOut()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        List<string> calls = new();
        using HttpListener server = Serve((request, body, count) =>
        {
            lock (calls)
            {
                calls.Add($"{request.HttpMethod} {request.Url.PathAndQuery} {request.Headers["X-Client"]} {request.ContentType} {body}".TrimEnd());
            }

            // The first /price call answers 503 and later calls answer 21; /orders echoes the
            // posted body inside its reply.
            return request.Url.AbsolutePath switch
            {
                "/price" when count == 1 => (503, "busy"),
                "/price" => (200, "21"),
                "/orders" => (201, "{\"id\":7,\"order\":" + body + "}"),
                "/slow/price" => (200, "1"),
                _ => (404, "")
            };
        }, out string address);
        string methodId = SaveFlow(scope, "integr-web.yaml");

        Dictionary<string, object> results = await RunMethod(scope, methodId, ("base", address, ActionVariableTypes.String), ("item", "bolt", ActionVariableTypes.String));
        Assert.Equal(42.0, Convert.ToDouble(results["total"]));
        Assert.Equal("{\"id\":7,\"order\":{\"item\":\"bolt\",\"price\":21}}", results["order"]);
        // The GET appears twice because the 503 was retried. The GET has no content type or body,
        // and TrimEnd removes the trailing spaces left by the empty fields.
        Assert.Equal(["GET /price?item=bolt silver", "GET /price?item=bolt silver",
            "POST /orders  application/json; charset=utf-8 {\"item\":\"bolt\",\"price\":21}"], calls);

        // A server slower than the timeout (1 s) is tried twice; a 404 is not retried. The flow stops at that action.
        IActionService actions = Get<IActionService>(scope);
        SilverSolution solution = Get<ISolutionService>(scope).GetCurrentSolution();
        // Reruns the method on a fresh handler against a changed base address. The run must return
        // null, and the helper reports how many requests arrived along with the web-service
        // action's error message.
        async Task<string> Fail(string path)
        {
            calls.Clear();
            // The method is fetched again so that ErrorMessage is read from the instance this run
            // used.
            MethodAction method = actions.GetMethodAction(solution, methodId);
            Assert.Null(await actions.GetNewActionHandler(Guid.NewGuid()).RunMethodAction(solution, method,
                [new ActionVariable(null, "base", address + path, ActionVariableTypes.String), new ActionVariable(null, "item", "nut", ActionVariableTypes.String)]));
            return $"{calls.Count} {((WebServiceAction)method.Action).ErrorMessage}";
        }

        // With the base ending in /slow, the request path starts with /slow, so each reply takes 3
        // s and exceeds the 1 s timeout.
        Assert.Equal("2 Web-service request 'GetPrice' exceeded 1 seconds.", await Fail("/slow"));
        Assert.Equal("1 Web service returned HTTP 404 (Not Found).", await Fail("/missing"));
    }
}
