/*
 * Drives the services that call remote servers (project transport, the market, the PDF web
 * service, training-data collection and e-mail) against in-process loopback listeners and an SMTP
 * sink. Serve wraps SampleApplication.Serve so each request is logged as method, path and
 * Authorization before the test's handler answers, letting tests assert the exact order and
 * headers of calls. Settings sets environment variables that the host reads as configuration and
 * restores the previous values when disposed; each test creates its scope after its Settings.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Silver.BusinessControllers;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.SilverMarketModels;
using Silver.Models.ViewModels;
using Silver.Security;
using Silver.Services.ActionFlow;
using Xunit;

namespace Silver.Services.Tests;

// Jobs F: project transport, market, PDF web service, training data and mail against loopback stand-ins of their servers.
[Collection(nameof(GlobalConfiguration))]
public class RemoteServicesTests
{
    /// <summary>
    /// Resolves a required service from the given scope.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    // A loopback HTTP server recording each request as "METHOD path Authorization" and answering with handle(context, body).
    private static HttpListener Serve(List<string> calls, Func<HttpListenerContext, string, (int Status, string Body)> handle, out string address) =>
        SampleApplication.Serve((context, body) =>
        {
            // The lock guards the shared list because the listener may handle requests on other
            // threads; TrimEnd drops the trailing space when a request has no Authorization
            // header.
            lock (calls) calls.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]}".TrimEnd());
            // The handler answers synchronously, so its result is wrapped in a completed task.
            return Task.FromResult(handle(context, body));
        }, out address);

    // Process environment variables, which the host reads as settings ("__" parts sections), until disposed.
    private sealed class Settings : IDisposable
    {
        /// <summary>
        /// Each name's value before the change, null when it was unset, so that restoring it
        /// removes the variable again.
        /// </summary>
        private readonly Dictionary<string, string> before = new();

        public Settings(params (string Name, string Value)[] settings)
        {
            foreach ((string name, string value) in settings)
            {
                before[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, value);
            }
        }

        public void Dispose()
        {
            foreach ((string name, string value) in before) Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>
    /// Awaits the call, asserts it throws exactly T rather than a subclass, and returns the message
    /// so the refusal text can be compared.
    /// </summary>
    private static async Task<string> Refusal<T>(Func<Task> call) where T : Exception => (await Assert.ThrowsAsync<T>(call)).Message;

    /// <summary>
    /// Runs a project transport cycle against a listener playing a partner server: a token from its
    /// login route, the partner's XML files fetched with it, a local project saved from them, the
    /// projects listed, and the files deployed back exactly once.
    /// </summary>
    [Fact]
    public async Task AProjectIsFetchedFromAPartnerSavedListedAndDeployedBack()
    {
        // The projects folder is rebuilt from scratch with an empty Default project, because
        // saving copies Default and name validation looks at the existing project folders.
        string projects = Path.Combine(AppContext.BaseDirectory, "projects");
        if (Directory.Exists(projects)) Directory.Delete(projects, true);
        Directory.CreateDirectory(Path.Combine(projects, "Default", "xml"));
        File.WriteAllText(Path.Combine(projects, "Default", "Silver.json"), "{}");
        // The partner's answer to GET: two XML files in the shape of ApplicationXmlViewModel;
        // deploying must post back exactly this JSON.
        const string files = "{\"XmlFiles\":[{\"FileName\":\"Demo.xml\",\"Xml\":\"<Solution name='Demo'/>\"},{\"FileName\":\"SilverApplication.xml\",\"Xml\":\"<Application/>\"}]}";
        List<string> calls = new();
        // Holds the first deploy body; the handler answers 500 to any later POST, which is how a
        // refused deploy is produced.
        string deployed = null;
        using HttpListener server = Serve(calls, (context, body) => (context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"]) switch
        {
            ("POST", "/api/User/Authentication", _) => body.Contains("\"Password\":\"partner\"") ? (200, "\"token-1\"") : (401, ""),
            (_, "/api/partner", not "Bearer token-1") => (401, ""),
            ("GET", "/api/partner", _) => (200, files),
            ("POST", "/api/partner", _) => deployed == null ? (200, deployed = body) : (500, ""),
            _ => (404, "")
        }, out string address);
        try
        {
            using IServiceScope scope = SampleApplication.CreateScope();
            IProjectTransportHandler transport = Get<IProjectTransportHandler>(scope);
            // A wrong password gets 401, which leaves no token and an invalid endpoint; the call
            // log shows that RetrieveData then refuses without sending a request.
            ApiAuthenticationViewModel wrong = await transport.Authenticate(new() { Endpoint = address, LoginViewModel = new() { UserName = "partner", Password = "wrong" } });
            Assert.Equal((false, null), (wrong.IsValidEndpoint, wrong.AccessToken));
            Assert.Equal("Endpoint is invalid", await Refusal<InvalidOperationException>(() => transport.RetrieveData(wrong)));

            ApiAuthenticationViewModel partner = await transport.Authenticate(new() { Endpoint = address, LoginViewModel = new() { UserName = "partner", Password = "partner" } });
            Assert.Equal((true, "token-1"), (partner.IsValidEndpoint, partner.AccessToken));
            // Null means the name is acceptable.
            Assert.Null(transport.ValidateProjectName("Partner"));
            // The project's name loses what a folder name can't hold; the Default project is copied, the partner's files added.
            await transport.SaveProject("Part/ner", partner);
            // Given as Part/ner, the project was saved as Partner: the slash was dropped, and the
            // name now counts as taken.
            Assert.Equal("Project with the same name already exists!", transport.ValidateProjectName("Partner"));
            string saved = Path.Combine(projects, "Partner");
            Assert.True(File.Exists(Path.Combine(saved, "Silver.json")));
            Assert.Equal(["Demo.xml", "SilverApplication.xml"], Directory.GetFiles(Path.Combine(saved, "xml")).Select(Path.GetFileName).Order());
            // The XML is re-serialized on saving, so single quotes become double ones and the
            // empty element gains a space before its closing slash.
            Assert.Equal("<Solution name=\"Demo\" />", File.ReadAllText(Path.Combine(saved, "xml", "Demo.xml")));

            // A file name leading out of the project's xml folder is refused.
            ApplicationXmlViewModel escape = new() { XmlFiles = [new() { FileName = "Demo.xml", Xml = "<a/>" }, new() { FileName = "../../evil.xml", Xml = "<b/>" }] };
            // The whole save is refused over one bad name; that name would have resolved to the
            // projects folder itself, which the next line checks.
            Assert.Equal("File name is invalid", await Refusal<InvalidOperationException>(() => transport.SaveProject("Other", escape)));
            Assert.False(File.Exists(Path.Combine(projects, "evil.xml")));
            // Other is listed next to Partner, so the refused save still left its project folder
            // behind.
            Assert.Equal(["Other", "Partner"], transport.GetProjectInfos().Select(d => d.Name).Order());

            // Deployed back with the token; a partner's refusal and a stale token fail.
            ApplicationXmlViewModel retrieved = await transport.RetrieveData(partner);
            // The deploy posts the retrieved files with the bearer token, and the listener keeps
            // the body only on the first POST.
            await transport.DeployXmls(partner, retrieved);
            Assert.Equal(files, deployed);
            // A second deploy gets 500, which surfaces as this message.
            Assert.Equal("Response from the server was invalid", await Refusal<InvalidOperationException>(() => transport.DeployXmls(partner, retrieved)));
            partner.AccessToken = "stale";
            // With the stale token the listener answers 401, and retrieval fails with the same
            // message.
            Assert.Equal("Response from the server was invalid", await Refusal<InvalidOperationException>(() => transport.RetrieveData(partner)));
            // The log holds two logins without Authorization, two GETs (one made while saving
            // Partner, one explicit retrieve), two deploys and the stale GET; the refused retrieve
            // and the refused Other save sent nothing.
            Assert.Equal(["POST /api/User/Authentication", "POST /api/User/Authentication", "GET /api/partner Bearer token-1", "GET /api/partner Bearer token-1",
                "POST /api/partner Bearer token-1", "POST /api/partner Bearer token-1", "GET /api/partner Bearer stale"], calls);
        }
        finally
        {
            // Removes the whole projects folder, Default included, even when an assertion fails.
            Directory.Delete(projects, true);
        }
    }

    /// <summary>
    /// Signs in to a market served by the listener with a hashed password and a session cookie,
    /// reads and edits categories, reads tags, packages and the template, then checks that
    /// availability and authorization fail once the listener stops.
    /// </summary>
    [Fact]
    public async Task TheMarketAuthorizesAUserAndServesCategoriesTagsPackagesAndTheTemplate()
    {
        // The handler accepts only a body holding this hash, so AuthorizeAsync must send
        // SecurityUtils.HashCode of the password, not the password itself.
        string hash = SecurityUtils.HashCode("secret");
        (int, string) Grant(HttpListenerContext context)
        {
            // CheckAuthorization looks for the cookie set here, so the market client has to keep
            // cookies between its requests.
            context.Response.AppendHeader("Set-Cookie", "market=granted; Path=/");
            return (200, "Publisher");
        }

        List<string> calls = new();
        string updated = null;
        using HttpListener server = Serve(calls, (context, body) => (context.Request.HttpMethod, context.Request.Url.AbsolutePath) switch
        {
            ("GET", "/api/User/Connection") => (200, ""),
            ("POST", "/api/User/Authorize") => body.Contains($"\"HashedPassword\":\"{hash}\"") ? Grant(context) : (401, ""),
            ("GET", "/api/User/CheckAuthorization") => (200, context.Request.Cookies["market"] == null ? "false" : "true"),
            ("GET", "/api/Resources/Template") => (200, "<Solution name=\"Template\"/>"),
            ("GET", "/api/MarketCategories") => (200, "[{\"id\":\"1\",\"name\":\"Finance\"},{\"id\":\"2\",\"name\":\"HR\"}]"),
            ("GET", "/api/MarketCategories/1") => (200, "{\"id\":\"1\",\"name\":\"Finance\"}"),
            ("POST", "/api/MarketCategories") => (201, body.Replace("{", "{\"id\":\"3\",")),
            ("PUT", "/api/MarketCategories/3") => (204, updated = body),
            ("DELETE", "/api/MarketCategories/3") => (204, ""),
            ("GET", "/api/Tags") => (200, "[{\"name\":\"crm\"},{\"name\":\"erp\"}]"),
            ("GET", "/api/MarketPackages") => (200, "[{\"id\":\"p1\"},{\"id\":\"p2\"}]"),
            ("GET", "/api/MarketPackages/p2") => (200, "{\"id\":\"p2\",\"name\":\"Invoices\"}"),
            _ => (404, "")
        }, out string address);
        using Settings settings = new(("SilverMarketUrl", address));
        using IServiceScope scope = SampleApplication.CreateScope();
        IMarketService market = Get<IMarketService>(scope);

        // The connection route answers 200 with an empty body, which counts as available.
        Assert.True(await market.IsMarketAvailable());
        // Before authorization GetTemplateXml gives null, although the listener's template route
        // does not check the cookie; after authorizing, the same call returns the XML.
        Assert.Null(await market.GetTemplateXml());
        Assert.Null(await market.AuthorizeAsync(new LoginViewModel { UserName = "ada", Password = "wrong" }));
        Assert.Equal("Publisher", await market.AuthorizeAsync(new LoginViewModel { UserName = "ada", Password = "secret" }));
        Assert.True(await market.CheckAuthorizationAsync());
        Assert.Equal("<Solution name=\"Template\"/>", await market.GetTemplateXml());

        // Market models hold their JSON fields in a Fields dictionary, read here by name.
        Assert.Equal(["Finance", "HR"], (await market.GetMarketCategoriesAsync()).Select(c => (string)c.Fields["name"]));
        Assert.Equal("Finance", (string)(await market.GetMarketCategoryByIdAsync("1")).Fields["name"]);
        // Unknown id 9 hits the 404 route, which surfaces as HttpRequestException rather than
        // null.
        await Assert.ThrowsAsync<HttpRequestException>(() => market.GetMarketCategoryByIdAsync("9"));
        // The listener inserts id 3 into the posted body and returns it with 201, so the created
        // category carries the id the server assigned.
        MarketCategory created = await market.CreateMarketCategoryAsync(new MarketCategory { Fields = { ["name"] = "Sales" } });
        Assert.Equal(("3", "Sales"), ((string)created.Fields["id"], (string)created.Fields["name"]));
        created.Fields["name"] = "Sales EU";
        await market.UpdateMarketCategoryAsync("3", created);
        // The update body is the Fields serialized in their stored order, with the server's id
        // first.
        Assert.Equal("{\"id\":\"3\",\"name\":\"Sales EU\"}", updated);
        await market.DeleteMarketCategoryAsync("3");
        // Deleting an unknown id throws in the same way.
        await Assert.ThrowsAsync<HttpRequestException>(() => market.DeleteMarketCategoryAsync("9"));
        Assert.Equal(["crm", "erp"], (await market.GetMarketTags()).Select(t => (string)t.Fields["name"]));
        Assert.Equal(["p1", "p2"], (await market.GetMarketPackagesAsync()).Select(p => (string)p.Fields["id"]));
        Assert.Equal("Invoices", (string)(await market.GetMarketPackageByIdAsync("p2")).Fields["name"]);

        // A market that does not answer is not available, and nobody is authorized there.
        server.Stop();
        // After Stop the listener no longer answers, and availability becomes false instead of an
        // exception.
        Assert.False(await market.IsMarketAvailable());
        Assert.Null(await market.AuthorizeAsync(new LoginViewModel { UserName = "ada", Password = "secret" }));
        // Only two Authorize posts arrived, with the wrong and the right password; the attempt
        // after Stop never reached the server.
        Assert.Equal(2, calls.Count(c => c == "POST /api/User/Authorize"));
    }

    /// <summary>
    /// Posts HTML to the PDF endpoint with the bearer token from settings and returns the response
    /// bytes; a 500 answer throws, and without a URL setting the service cannot be resolved.
    /// </summary>
    [Fact]
    public async Task ThePdfWebServiceConvertsEachHtmlWithItsToken()
    {
        List<string> calls = new();
        using HttpListener server = Serve(calls, (context, body) =>
            context.Request.Url.AbsolutePath != "/pdf/convert" ? (404, "") : body.Contains("Fail") ? (500, "Server failure") : (200, "%PDF " + JObject.Parse(body)["HtmlString"]), out string address);
        using Settings settings = new(("SilverPdfUrl", address), ("SilverPdfToken", "pdf-token"));
        using IServiceScope scope = SampleApplication.CreateScope();

        IPdfGeneratorWebService pdf = Get<IPdfGeneratorWebService>(scope);
        // The listener echoes the HtmlString property of the JSON body after a marker, which shows
        // the HTML is sent in that property.
        Assert.Equal("%PDF <p>One</p>", Encoding.UTF8.GetString(await pdf.RequestPdf("<p>One</p>", new HtmlToPdfRequest())));
        Assert.Equal("%PDF <p>Two</p>", Encoding.UTF8.GetString(await pdf.RequestPdf("<p>Two</p>", new HtmlToPdfRequest())));
        // Each request carries the configured token as a bearer header.
        Assert.Equal(["POST /pdf/convert Bearer pdf-token", "POST /pdf/convert Bearer pdf-token"], calls);
        await Assert.ThrowsAsync<HttpRequestException>(() => pdf.RequestPdf("<p>Fail</p>", new HtmlToPdfRequest()));

        // Without its address the service can't be made.
        Environment.SetEnvironmentVariable("SilverPdfUrl", null);
        // The URL is removed after the scope exists, yet resolving the service now throws, so the
        // setting is read each time the service is created.
        Assert.Throws<ArgumentNullException>(() => Get<IPdfGeneratorWebService>(scope));
    }

    /// <summary>
    /// Submits compiled action flows for training data while the listener would accept any request;
    /// every call is refused before a request is made.
    /// </summary>
    [Fact]
    public async Task TrainingDataStopsAtTheLicenceCheckAndNothingIsSent()
    {
        List<string> calls = new();
        using HttpListener server = Serve(calls, (context, body) => (200, ""), out string address);
        using Settings settings = new(("SilverAIDataCollection__ServerUrl", address + "/"));
        // Compiles a YAML flow from the test data folder with the scope's compiler and returns its
        // action.
        IAction Compile(IServiceScope scope, string flow) =>
            Get<IActionFlowCompiler>(scope).Compile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", flow))).Action;

        using IServiceScope anonymous = SampleApplication.CreateScope();
        IActionFlowDataCollectionService collection = Get<IActionFlowDataCollectionService>(anonymous);
        // An anonymous scope fails first, on the missing solution.
        Assert.Equal("No current Silver solution is available.", await Refusal<InvalidOperationException>(() => collection.SubmitAsync(Compile(anonymous, "user-flow.yaml"))));

        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        collection = Get<IActionFlowDataCollectionService>(scope);
        // A null action is an argument error.
        await Assert.ThrowsAsync<ArgumentNullException>(() => collection.SubmitAsync(null));
        foreach (string flow in new[] { "user-flow.yaml", "method-flow.yaml" })
        {
            // With a solution but no licence JWT, both a user flow and a method flow stop at the
            // licence check.
            Assert.Equal("The Silver license JWT is not available.", await Refusal<InvalidOperationException>(() => collection.SubmitAsync(Compile(scope, flow))));
        }

        // Not one request reached the listener.
        Assert.Empty(calls);
    }

    /// <summary>
    /// Runs the same mail checks twice, once through the solution's own mail server and once with
    /// SMTP settings pointing at a second sink, asserting that mail reaches only the sink in use.
    /// </summary>
    [Fact]
    public async Task MailGoesOutByCallbackAndAsyncThroughTheSolutionsServerOrTheSmtpSetting()
    {
        using SmtpSink.SmtpSink smtp = new();
        // Each pair is the sink expected to receive mail and the sink expected to stay untouched.
        foreach ((SmtpSink.SmtpSink sink, SmtpSink.SmtpSink other) in new[] { (SampleApplication.Mail, smtp), (smtp, SampleApplication.Mail) })
        {
            using Settings settings = sink == smtp ? new(("SMTP__Server", "127.0.0.1"), ("SMTP__Port", smtp.Port.ToString())) : new();
            using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
            IEmailService mail = Get<IEmailService>(scope);
            SilverUserSession session = Get<IUserService>(scope).GetLoggedInUser();
            // The result reports delivery as a notification on the session: the first text on
            // success, the second on failure.
            EmailSentResult result = new(session, "sent", "not sent", true);
            (int mails, int others, int notes) = (sink.Messages.Count, other.Messages.Count, session.Notifications.Count);
            // Counts are taken first so that only this iteration's mails and notifications are
            // compared, since the sinks and the session keep earlier ones.
            List<string> Messages() => session.Notifications.Skip(notes).Select(n => n.Message).ToList();
            async Task Notified(string message)
            {
                // Polls up to 100 times at 50 ms, about five seconds, because SendMail reports
                // through the result after it returns.
                for (int i = 0; i < 100 && !Messages().Contains(message); i++) await Task.Delay(50);
            }

            mail.SendMail("ann@demo.local", "Callback", "Hello", result, false, ["boss@demo.local"], ["cc@demo.local"]);
            await Notified("sent");
            // The async overload takes the sender first and a comma-separated recipient list; its
            // HTML flag and attachment are checked in the second received message.
            await mail.SendMailAsync("reports@demo.local", "ann@demo.local,bob@demo.local", "Async", "<b>Hi</b>", result, true,
                attachments: [new SilverFile("Revenue"u8.ToArray(), "report.txt", "text/plain")]);

            List<SmtpSink.ReceivedMail> received = sink.Messages.Skip(mails).ToList();
            Assert.Equal(2, received.Count);
            // The other sink received nothing during this iteration.
            Assert.Equal(other.Messages.Count, others);
            // The callback mail gets the configured sender, and the async mail uses the sender
            // passed in.
            Assert.Equal("silver@demo.local reports@demo.local", $"{received[0].From} {received[1].From}");
            Assert.Equal(["ann@demo.local", "boss@demo.local", "cc@demo.local"], received[0].To.Order());
            Assert.Contains("Subject: Callback", received[0].Data);
            // The third address receives the mail but is absent from the message data, so the
            // first list after the flag is sent as blind copies.
            Assert.DoesNotContain("boss@demo.local", received[0].Data);
            Assert.Equal(["ann@demo.local", "bob@demo.local"], received[1].To);
            Assert.Contains("text/html", received[1].Data);
            // The attachment travels base64-encoded in the message data.
            Assert.Contains(Convert.ToBase64String("Revenue"u8.ToArray()), received[1].Data);

            // A refused delivery is told by both ways (async also throws); an attachment without data is not sent.
            sink.FailNextDelivery = true;
            // FailNextDelivery makes the sink refuse one delivery; the callback path reports it by
            // notification without throwing.
            mail.SendMail("ann@demo.local", "Callback", "Hello", result);
            await Notified("not sent");
            sink.FailNextDelivery = true;
            // The async path throws the SmtpException and also notifies.
            await Assert.ThrowsAsync<SmtpException>(() => mail.SendMailAsync("ann@demo.local", "Async", "Hi", result));
            Assert.Equal("An email attachment has no data.", await Refusal<InvalidOperationException>(() =>
                mail.SendMailAsync("ann@demo.local", "Async", "Hi", result, attachments: [new SilverFile(null, "empty.txt", null)])));
            // Each refusal adds the server's text before its not-sent notification, so the
            // sequence is two successes, then refusal and failure for each path; the attachment
            // without data adds none.
            const string refused = "Transaction failed. The server response was: Transaction failed";
            Assert.Equal(["sent", "sent", refused, "not sent", refused, "not sent"], Messages());
            // Only the two successful mails arrived, and the refused ones and the attachment
            // without data added nothing.
            Assert.Equal(2, sink.Messages.Count - mails);
        }
    }
}
