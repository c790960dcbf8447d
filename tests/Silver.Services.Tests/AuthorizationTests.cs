/*
 * Tests outgoing authorization against HTTP servers the tests start on loopback through
 * SampleApplication.Serve: token grants, caching and encrypted storage, refresh after a 401, the
 * PKCE code flow behind login tickets, how each profile type decorates a request, the profile
 * test, the OData authorizer and web-service actions in compiled flows. Each Server records every
 * request as one line, so assertions compare the exact order of calls. The handler closures read
 * local variables such as valid or challenge, which the tests change midway to make the server
 * accept or reject. OAuth gives profiles fresh ids so token files and caches don't carry over
 * between tests, and profiles added to the shared solution are removed again in finally blocks.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.Authorizations;
using Silver.Security;
using Silver.Services.ActionFlow;
using Silver.Services.Authorizations;
using Xunit;

namespace Silver.Services.Tests;

// Jobs F: outgoing authorizations (OutgoingAuthorizationService and its token store, the OData authorizer, web-service
// actions) against a loopback identity provider and API that the tests start.
[Collection(nameof(GlobalConfiguration))]
public class AuthorizationTests
{
    /// <summary>
    /// The solution id that tokens are stored under; it is also the source of the key used to
    /// decrypt the token file below.
    /// </summary>
    private const string Demo = "7d7c2f5e-3a52-4c1e-9a57-0c5e7f1d2b10";

    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// A token response with a one-hour expiry. Newtonsoft writes a null refresh_token as null, so
    /// a grant without one gives the service nothing to refresh with.
    /// </summary>
    private static string Token(string access, string refresh = null) =>
        JsonConvert.SerializeObject(new { access_token = access, token_type = "bearer", expires_in = 3600, refresh_token = refresh });

    // An OAuth2 profile with a new id: client credentials with the secret in a Basic header, or the user's code flow
    // with PKCE for a public client.
    private static AuthorizationProfile OAuth(string name, string address, bool userCode = false) => new()
    {
        ProfileId = name + Guid.NewGuid().ToString("N")[..8],
        Type = AuthorizationType.OAuth2,
        Scope = userCode ? AuthorizationScope.User : AuthorizationScope.Application,
        OAuth2 = new OAuth2Settings
        {
            GrantType = userCode ? OAuth2GrantType.AuthorizationCode : OAuth2GrantType.ClientCredentials,
            ClientId = userCode ? "pub" : "silver app",
            ClientSecret = "s&e",
            ClientAuthentication = userCode ? OAuth2ClientAuthentication.None : OAuth2ClientAuthentication.BasicHeader,
            Scopes = "a b",
            UsePkce = userCode,
            AuthorizationEndpoint = address + "/authorize?tenant=t1",
            TokenEndpoint = address + "/token"
        }
    };

    // A loopback HTTP server answering with handle(request, its form); each request is recorded as
    // "METHOD path?query Authorization body".
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// Closed by Dispose, which the using declarations in the tests call when a test ends.
        /// </summary>
        private readonly HttpListener listener;
        /// <summary>
        /// Requests may be handled on listener threads, so adds are done under a lock on the list.
        /// </summary>
        public readonly List<string> Calls = new();
        public readonly string Address;

        /// <summary>
        /// Serve hands back the listener and, through out, the base address that the tests append
        /// paths to.
        /// </summary>
        public Server(Func<HttpListenerRequest, Dictionary<string, string>, (int Status, string Body)> handle) =>
            listener = SampleApplication.Serve((context, body) =>
            {
                HttpListenerRequest request = context.Request;
                lock (Calls)
                {
                    // Empty parts are dropped, so a request without a header or body records as
                    // just "GET /path".
                    Calls.Add(string.Join(" ", new[] { request.HttpMethod, request.Url.PathAndQuery, request.Headers["Authorization"], body }.Where(part => !string.IsNullOrEmpty(part))));
                }

                // The body is parsed as a form. Each value's StringValues becomes one string, and
                // a repeated key yields its values joined by commas.
                return Task.FromResult(handle(request, QueryHelpers.ParseQuery(body).ToDictionary(pair => pair.Key, pair => pair.Value.ToString())));
            }, out Address);

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Replacements run in order on the raw YAML before it is compiled; string.Replace changes
    /// every occurrence, so each Find must be unique in the file.
    /// </summary>
    private static IAction Compile(IServiceScope scope, string flow, params (string Find, string Replace)[] replacements) =>
        Get<IActionFlowCompiler>(scope).Compile(replacements.Aggregate(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", flow)),
            (yaml, replacement) => yaml.Replace(replacement.Find, replacement.Replace))).Action;

    /// <summary>
    /// ThrowsAnyAsync also accepts derived exception types and returns the exception, so callers
    /// can read its Category and StatusCode.
    /// </summary>
    private static async Task<OutgoingAuthorizationProblemException> Problem(Func<Task> call) =>
        await Assert.ThrowsAnyAsync<OutgoingAuthorizationProblemException>(call);

    [Fact]
    public async Task AnApplicationTokenIsCachedStoredEncryptedRefreshedAfterA401AndResetOrCleared()
    {
        // Counts grants and refreshes, so the tokens come out as cc1, cc2, cc3 in the order the
        // server issues them.
        int issued = 0;
        // The API accepts only the second token, so the first call with cc1 is refused and forces
        // a refresh.
        string valid = "cc2";
        using Server idp = new((request, form) => (request.Url.AbsolutePath, form.GetValueOrDefault("grant_type")) switch
        {
            ("/token", _) when request.Headers["Authorization"] != "Basic " + Base64("silver+app:s%26e") => (401, "{\"error\":\"invalid_client\"}"),
            ("/token", "refresh_token") when form["refresh_token"] == "r1" => (200, Token("cc" + Interlocked.Increment(ref issued))),
            ("/token", "client_credentials") => (200, Token("cc" + Interlocked.Increment(ref issued), "r1")),
            ("/api", _) => request.Headers["Authorization"] == "Bearer " + valid ? (200, "ok") : (401, ""),
            _ => (403, "")
        });
        AuthorizationProfile profile = OAuth("app", idp.Address);
        using IServiceScope scope = SampleApplication.CreateScope();
        OutgoingAuthorizationService service = Get<OutgoingAuthorizationService>(scope);

        Assert.Equal("cc1", await service.GetAccessTokenAsync(Demo, profile));
        // The second call is served from the cache, so the server sees a single grant.
        Assert.Equal("cc1", await service.GetAccessTokenAsync(Demo, profile));
        // The scopes "a b" are form-encoded as a+b.
        Assert.Equal($"POST /token Basic {Base64("silver+app:s%26e")} grant_type=client_credentials&scope=a+b", Assert.Single(idp.Calls));

        // One encrypted file per solution, profile and scope, which another host reads back.
        string file = Path.Combine(Get<IHostEnvironment>(scope).ContentRootPath, "App_Data", "Authorizations", Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new[] { Demo, profile.ProfileId, "Application", "app" })))) + ".tokens");
        string encrypted = File.ReadAllText(file);
        Assert.DoesNotContain("cc1", encrypted);
        // The file decrypts with the key generated from the solution id, and the token appears
        // only after decryption.
        Assert.Contains("\"AccessToken\":\"cc1\"", new Decryptor(SecurityUtils.GenerateKey(Demo, 1)).Decrypt(encrypted));
        using (IServiceScope other = SampleApplication.CreateScope())
        {
            // A new scope has an empty cache, so cc1 here comes from the stored file, since the
            // server's log shows no second grant.
            Assert.Equal("cc1", await Get<OutgoingAuthorizationService>(other).GetAccessTokenAsync(Demo, profile));
        }

        // A 401 expires the token, which the next request refreshes; a 403 is told apart.
        HttpRequestMessage Api(string path) => new(HttpMethod.Get, idp.Address + path);
        // The 401 is raised to the caller; this call does not retry, but it marks cc1 as expired.
        OutgoingAuthorizationProblemException rejected = await Problem(() => service.SendAsync(Demo, profile, null, Api("/api")));
        Assert.Equal((OutgoingAuthorizationFailure.RequestRejected, 401), (rejected.Category, rejected.StatusCode));
        // This send refreshes with r1 first and gets cc2, which the API accepts.
        using (HttpResponseMessage response = await service.SendAsync(Demo, profile, null, Api("/api")))
        {
            Assert.Equal("ok", await response.Content.ReadAsStringAsync());
        }

        // /admin falls to the server's default case, 403, which gives a different category from
        // the 401.
        OutgoingAuthorizationProblemException forbidden = await Problem(() => service.SendAsync(Demo, profile, null, Api("/admin")));
        Assert.Equal((OutgoingAuthorizationFailure.RequestForbidden, 403), (forbidden.Category, forbidden.StatusCode));
        // Skip(1) leaves out the first grant checked above.
        Assert.Equal(["GET /api Bearer cc1", $"POST /token Basic {Base64("silver+app:s%26e")} grant_type=refresh_token&refresh_token=r1",
            "GET /api Bearer cc2", "GET /admin Bearer cc2"], idp.Calls.Skip(1));

        // Reset forgets the tokens (a new grant follows); clearing the profile deletes its file.
        await service.ResetAsync(Demo, profile);
        Assert.Equal("cc3", await service.GetAccessTokenAsync(Demo, profile));
        Assert.True(await service.HasUnexpiredCredentialsAsync(Demo, profile));
        // Clearing deletes the stored file, and the service then reports no credentials left.
        await service.ClearProfileAsync(Demo, profile);
        Assert.False(File.Exists(file));
        Assert.False(await service.HasUnexpiredCredentialsAsync(Demo, profile));

        // A wrong client secret: the provider refuses the grant.
        profile.OAuth2.ClientSecret = "wrong";
        // The grant's failure is reported as TokenRequestFailed.
        Assert.Equal(OutgoingAuthorizationFailure.TokenRequestFailed, (await Problem(() => service.GetAccessTokenAsync(Demo, profile))).Category);
    }

    [Fact]
    public async Task AUserSignsInThroughTheCodeFlowWithPkceOrIsRefused()
    {
        // Set from the authorize URL below; the server's handler reads it only when the code is
        // exchanged.
        string challenge = null;
        using Server idp = new((request, form) => form.GetValueOrDefault("code") == "c1"
            && WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"]))) == challenge
                ? (200, Token("u1")) : (400, "{\"error\":\"invalid_request\"}"));
        AuthorizationProfile profile = OAuth("user", idp.Address, true);
        using IServiceScope scope = SampleApplication.CreateScope();
        OutgoingAuthorizationService service = Get<OutgoingAuthorizationService>(scope);
        // With a user and no token, CanSignIn is true so a sign-in link can be offered; without a
        // user it is false.
        Assert.True((await Assert.ThrowsAsync<AuthorizationRequiredException>(() => service.GetAccessTokenAsync(Demo, profile, "ada"))).CanSignIn);
        Assert.False((await Assert.ThrowsAsync<AuthorizationRequiredException>(() => service.GetAccessTokenAsync(Demo, profile))).CanSignIn);

        // The login ticket starts the flow once, for the user who asked for it.
        string link = service.CreateLoginTicket(Demo, profile, "ada", "http://localhost/", "ada");
        Assert.StartsWith("http://localhost/api/authorizations/start?ticket=", link);
        string ticket = QueryHelpers.ParseQuery(new Uri(link).Query)["ticket"];
        // A different user cannot use the ticket.
        Assert.Throws<InvalidOperationException>(() => service.StartLogin(ticket, "tab", "eve"));
        AuthorizationLaunch launch = service.StartLogin(ticket, "tab", "ada");
        // The ticket was consumed by the successful start, so a second start fails even for the
        // right user.
        Assert.Throws<InvalidOperationException>(() => service.StartLogin(ticket, "tab", "ada"));
        Assert.StartsWith(idp.Address + "/authorize?", launch.Url);
        Dictionary<string, string> query = QueryHelpers.ParseQuery(new Uri(launch.Url).Query).ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        // The authorize URL keeps the endpoint's own tenant parameter and adds the code flow's
        // parameters, including the state the callback must return.
        Assert.Equal(("t1", "code", "pub", "a b", launch.State, "S256", "login"),
            (query["tenant"], query["response_type"], query["client_id"], query["scope"], query["state"], query["code_challenge_method"], query["prompt"]));
        Assert.Equal("http://localhost/api/authorizations/callback", query["redirect_uri"]);
        challenge = query["code_challenge"];

        // The callback's code is exchanged with the verifier; the token is the user's.
        await service.CompleteLoginAsync(launch.State, "tab", "c1", null);
        // The verifier appears in the form as 43 URL-safe characters.
        Assert.Matches("^POST /token grant_type=authorization_code&code=c1&redirect_uri=http%3A%2F%2Flocalhost%2Fapi%2Fauthorizations%2Fcallback&code_verifier=[\\w-]{43}&client_id=pub$",
            Assert.Single(idp.Calls));
        Assert.Equal("u1", await service.GetAccessTokenAsync(Demo, profile, "ada"));
        // The token belongs only to the user who signed in; another user has none.
        Assert.False(await service.HasUnexpiredCredentialsAsync(Demo, profile, "bob"));

        // The provider answers with an error; a callback of another tab, or a second one, is refused.
        launch = service.StartLogin(QueryHelpers.ParseQuery(new Uri(service.CreateLoginTicket(Demo, profile, "bob", "http://localhost/", "bob")).Query)["ticket"], "tab", "bob");
        // A callback from another tab is refused without consuming the state, since the next call
        // still reaches the provider-error message.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CompleteLoginAsync(launch.State, "other", "c1", null));
        Assert.Equal("Authorization was cancelled or denied by the provider.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => service.CompleteLoginAsync(launch.State, "tab", null, "access_denied"))).Message);
        // The error callback consumed the state, so a later callback with a valid code is refused
        // as expired.
        Assert.Equal("Authorization callback is invalid or expired. Run Test again.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => service.CompleteLoginAsync(launch.State, "tab", "c1", null))).Message);
        // Only the first exchange reached the provider; the refused callbacks sent nothing.
        Assert.Single(idp.Calls);
        Assert.False(await service.HasUnexpiredCredentialsAsync(Demo, profile, "bob"));
    }

    [Fact]
    public async Task EachProfileTypeAuthorizesARequestAndItsTestTellsTheOutcome()
    {
        using Server api = new((request, form) => request.Url.AbsolutePath switch
        {
            "/open" => (200, ""),
            "/admin" => (403, ""),
            _ => request.Headers["Authorization"] == "Basic " + Base64("ada:pw") ? (200, "") : (401, "")
        });
        using IServiceScope scope = SampleApplication.CreateScope();
        OutgoingAuthorizationService service = Get<OutgoingAuthorizationService>(scope);
        AuthorizationProfile basic = new() { ProfileId = "basic", Type = AuthorizationType.Basic, AppCredentials = new() { Username = "ada", Password = "pw" } };
        AuthorizationProfile bearer = new() { ProfileId = "bearer", Type = AuthorizationType.BearerToken, AppCredentials = new() { BearerToken = "t0k" } };
        AuthorizationProfile header = new() { ProfileId = "header", Type = AuthorizationType.ApiKey, ApiKey = new() { Key = "X-Api-Key" }, AppCredentials = new() { ApiKeyValue = "k1" } };
        AuthorizationProfile query = new() { ProfileId = "query", Type = AuthorizationType.ApiKey, ApiKey = new() { Key = "api_key", Placement = ApiKeyPlacement.Query }, AppCredentials = new() { ApiKeyValue = "k 2" } };
        // Only decorates the request; nothing is sent, so these calls add nothing to api.Calls.
        async Task<HttpRequestMessage> Authorized(AuthorizationProfile profile)
        {
            HttpRequestMessage request = new(HttpMethod.Get, api.Address + "/data?x=1");
            await service.AuthorizeRequestAsync(Demo, profile, null, request);
            return request;
        }

        Assert.Equal("Basic " + Base64("ada:pw"), (await Authorized(basic)).Headers.Authorization.ToString());
        Assert.Equal("Bearer t0k", (await Authorized(bearer)).Headers.Authorization.ToString());
        Assert.Equal("k1", (await Authorized(header)).Headers.GetValues("X-Api-Key").Single());
        HttpRequestMessage inQuery = await Authorized(query);
        // The key is appended to the existing query with its space escaped as %20, and no
        // Authorization header is set.
        Assert.Equal(("/data?x=1&api_key=k%202", null), (inQuery.RequestUri.PathAndQuery, inQuery.Headers.Authorization));

        // The test compares an anonymous and an authorized call of the profile's endpoint.
        async Task<string> Test(AuthorizationProfile profile, string path)
        {
            profile.Test = new() { Endpoint = api.Address + path };
            AuthorizationTestResult result = await service.TestAsync(Demo, profile, null);
            return $"{result.AnonymousStatus} {result.AuthorizedStatus} {result.Message}";
        }

        Assert.Equal("401 200 Authentication verified: anonymous access was denied and authorized access succeeded.", await Test(basic, "/secure"));
        Assert.Equal("200 200 Inconclusive: this endpoint also allows anonymous access.", await Test(basic, "/open"));
        Assert.Equal("403 403 Access denied (403). Credentials may be valid but lack permission.", await Test(basic, "/admin"));
        // The bearer token is not the Basic credential the server wants, so both calls get 401.
        Assert.Equal("401 401 Credentials were rejected (401).", await Test(bearer, "/secure"));

        // Mistakes: a profile without its password, plain HTTP to another host.
        basic.AppCredentials.Password = "";
        // An invalid profile sends nothing, so both statuses are empty and the string starts with
        // two spaces.
        Assert.Equal("  The selected authorization profile is incomplete or invalid.", await Test(basic, "/secure"));
        Assert.Equal(OutgoingAuthorizationFailure.InvalidProfile, (await Problem(() => Authorized(basic))).Category);
        using HttpRequestMessage remote = new(HttpMethod.Get, "http://example.com/data");
        // Plain HTTP is refused for a host that is not loopback.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AuthorizeRequestAsync(Demo, bearer, null, remote));
        // Four tests of two requests each make eight; the invalid profile and the refused request
        // sent none.
        Assert.Equal(8, api.Calls.Count);
    }

    [Fact]
    public async Task TheODataAuthorizerAuthorizesAndRejectsThroughTheProfileOfTheUsersSolution()
    {
        // Every request gets a new token, o1, o2 and so on, with no refresh token.
        int issued = 0;
        using Server idp = new((request, form) => (200, Token("o" + Interlocked.Increment(ref issued))));
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        SilverSolution solution = Get<ISolutionService>(scope).GetCurrentSolution();
        AuthorizationProfile oauth = OAuth("odata", idp.Address);
        AuthorizationProfile none = new() { ProfileId = "none" + oauth.ProfileId, Type = AuthorizationType.None };
        // This is the current solution's live list, so the profiles added here are removed in
        // finally.
        List<AuthorizationProfile> profiles = solution.Configuration.Authorizations.Profiles;
        profiles.AddRange([oauth, none]);
        // The authorizer registered as a hosted service; starting it installs it as the static
        // ODataRequestAuthorization.Current.
        ODataProfileAuthorizer authorizer = scope.ServiceProvider.GetServices<IHostedService>().OfType<ODataProfileAuthorizer>().Single();
        try
        {
            await authorizer.StartAsync(CancellationToken.None);
            Assert.Same(authorizer, ODataRequestAuthorization.Current);
            // The solution, user and profile that the authorizer uses to find the profile and
            // token.
            SilverUserAccessToken context = new()
            {
                SolutionId = solution.Configuration.ID,
                UserID = Get<IUserService>(scope).GetLoggedInUser().LoggedInUserID.ToString(),
                AuthorizationProfileId = oauth.ProfileId
            };
            async Task<string> Authorize()
            {
                using HttpRequestMessage request = new(HttpMethod.Get, idp.Address + "/odata/Customers");
                await ODataRequestAuthorization.Current.AuthorizeAsync(context, request, CancellationToken.None);
                return request.Headers.Authorization?.ToString();
            }

            // The first request makes a grant and gets o1.
            Assert.Equal("Bearer o1", await Authorize());
            // Rejecting o1 drops it, so the next request makes a new grant and gets o2.
            await ODataRequestAuthorization.Current.RejectAsync(context, "o1");
            Assert.Equal("Bearer o2", await Authorize());
            Assert.False(ODataRequestAuthorization.Current.CanRetryRejectedRead(context));
            context.AuthorizationProfileId = none.ProfileId;
            // A None profile adds no Authorization header.
            Assert.Null(await Authorize());
            Assert.True(ODataRequestAuthorization.Current.CanRetryRejectedRead(context));
            context.AuthorizationProfileId = "gone";
            // An unknown profile id is a Configuration failure.
            Assert.Equal(OutgoingAuthorizationFailure.Configuration, (await Problem(Authorize)).Category);
            await authorizer.StopAsync(CancellationToken.None);
            // Stopping clears Current.
            Assert.Null(ODataRequestAuthorization.Current);
        }
        finally
        {
            profiles.RemoveAll(profile => profile == oauth || profile == none);
            // Stops again in case a failed assertion skipped the stop above.
            await authorizer.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task AWebServiceActionIsAuthorizedThroughItsProfileAndStopsOnA401OrAMissingProfile()
    {
        // The API accepts this bearer token at /price; /token always issues w1, so setting this to
        // w2 makes the cached token fail.
        string valid = "w1";
        using Server api = new((request, form) => request.Url.AbsolutePath switch
        {
            "/token" => (200, Token("w1")),
            "/price" => request.Headers["Authorization"] == "Bearer " + valid ? (200, "21") : (401, ""),
            _ => (201, "{\"id\":7}")
        });
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        SilverSolution solution = Get<ISolutionService>(scope).GetCurrentSolution();
        AuthorizationProfile profile = OAuth("web", api.Address);
        solution.Configuration.Authorizations.Profiles.Add(profile);
        try
        {
            // integr-web.yaml: GET price (with the profile, retried once), POST order (without), return twice the price.
            async Task<string> Run(string profileId)
            {
                // Cleared per run, so each assertion sees only that run's requests.
                api.Calls.Clear();
                // The profile line is inserted right after "method: get", with the indentation the
                // YAML step needs.
                MethodAction method = (MethodAction)Compile(scope, "integr-web.yaml", ("method: get", "method: get\n      authorizationProfileId: " + profileId));
                ActionHandler handler = Get<IActionService>(scope).GetNewActionHandler(Guid.NewGuid());
                Task<ReturnAction> run = handler.RunMethodAction(solution, method,
                    [new ActionVariable(null, "base", api.Address, ActionVariableTypes.String), new ActionVariable(null, "item", "bolt", ActionVariableTypes.String)]);
                try
                {
                    return (await run).ReturnResults.Single(value => value.Name == "total").Variable.ToString();
                }
                catch (OutgoingAuthorizationProblemException problem)
                {
                    // The action fails with the problem, which the method's caller receives.
                    Assert.Same(handler.AuthorizationProblem, problem);
                    return $"{((WebServiceAction)method.Action).ErrorMessage} {problem.Category}";
                }
            }

            // The price is 21 and the flow returns twice it, 42.
            Assert.Equal("42", await Run(profile.ProfileId));
            // Grant, authorized GET, then the POST without an Authorization header.
            Assert.Equal([$"POST /token Basic {Base64("silver+app:s%26e")} grant_type=client_credentials&scope=a+b", "GET /price?item=bolt Bearer w1",
                "POST /orders {\"item\":\"bolt\",\"price\":21}"], api.Calls);

            valid = "w2";
            // The cached w1 is used without a new grant, gets a 401, and the flow stops before the
            // POST.
            Assert.Equal("The remote service rejected this authorization (401). RequestRejected", await Run(profile.ProfileId));
            Assert.Equal(["GET /price?item=bolt Bearer w1"], api.Calls);
            // An unknown profile stops the action before any request is sent.
            Assert.Equal("The selected authorization profile is unavailable. ProfileUnavailable", await Run("gone"));
            Assert.Empty(api.Calls);
        }
        finally
        {
            solution.Configuration.Authorizations.Profiles.Remove(profile);
        }
    }

    [Fact]
    public async Task AUserActionsWebServiceWaitsForTheUsersSignInAndContinuesButA401IsOnlyReported()
    {
        // The /me endpoint accepts only this token; changing it later makes the stored token fail.
        string valid = "u7";
        using Server api = new((request, form) => request.Url.AbsolutePath switch
        {
            "/token" => (200, Token("u7")),
            _ => request.Headers["Authorization"] == "Bearer " + valid ? (200, "ada") : (401, "")
        });
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        SilverSolution solution = Get<ISolutionService>(scope).GetCurrentSolution();
        AuthorizationProfile profile = OAuth("me", api.Address, true);
        solution.Configuration.Authorizations.Profiles.Add(profile);
        try
        {
            IActionService actions = Get<IActionService>(scope);
            IBusinessEntity acme = (await Get<IControllerService>(scope).GetSbeAsync("Customer", "1")).Data;
            // Each call compiles auth-web.yaml afresh with the profile id and server address put
            // in its placeholders.
            Task Run() => actions.RunUserAction(solution, (UserAction)Compile(scope, "auth-web.yaml", ("PROFILE", profile.ProfileId), ("BASE", api.Address)), acme, Guid.NewGuid());
            // Not awaited: the flow waits for the user's sign-in while the test reads the link
            // from the notifications.
            Task run = Run();

            // The page shows the sign-in link; the user signs in at the provider, which calls back with a code.
            string link = "";
            // Polls every 50 ms for up to 20 seconds and stops as soon as a link is found or the
            // run ends.
            for (DateTime end = DateTime.UtcNow.AddSeconds(20); link == "" && !run.IsCompleted && DateTime.UtcNow < end; await Task.Delay(50))
            {
                // The link is the first non-space run of text between "Open" and "to sign in" in
                // any notification.
                link = Regex.Match(string.Join("\n", ActionRuntimeTests.Toasts(scope).ToArray()), @"Open (\S+) to sign in").Groups[1].Value;
            }

            OutgoingAuthorizationService service = Get<OutgoingAuthorizationService>(scope);
            // The ticket is started by the logged-in user's id, the user it was made for.
            AuthorizationLaunch launch = service.StartLogin(QueryHelpers.ParseQuery(new Uri(link).Query)["ticket"], "tab",
                Get<IUserService>(scope).GetLoggedInUser().LoggedInUserID.ToString());
            // The server's /token issues u7 for any code, so c1 here only has to be present.
            await service.CompleteLoginAsync(launch.State, "tab", "c1", null);
            // Completing the login lets the waiting flow continue with the new token.
            await run.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Contains("Me: ada", ActionRuntimeTests.Toasts(scope));
            // The last request was the authorized /me call with the issued token.
            Assert.Equal("GET /me Bearer u7", api.Calls[^1]);

            valid = "u8";
            // The stored token is now refused; this run finishes without throwing and the 401
            // shows up only as a notification.
            await Run();
            Assert.Contains("Authorization required: The remote service rejected this authorization (401).", ActionRuntimeTests.Toasts(scope));
        }
        finally
        {
            solution.Configuration.Authorizations.Profiles.Remove(profile);
        }
    }
}
