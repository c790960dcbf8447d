/*
 * Gathers an action flow and every method it reaches, turns each one into canonical YAML with a
 * semantic hash, and posts the bundle as JSON to a configured collection server. SubmitAsync first
 * checks the current solution and the license. When the license key fails validation, it refreshes
 * the key through the license handler. It then rejects AI summaries that hold secret or
 * environment references, builds the root entry, and lets CollectMethodActions walk the method
 * references breadth first. GetReferencedMethodIds supplies the edges of that walk, and
 * EnsureAiSummaryIsSafe is applied to the root and to each collected method; any failed check
 * throws before a request is built.
 */
namespace Silver.Services.ActionFlow;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Silver.License;
using Silver.Models.Actions;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

public sealed class ActionFlowDataCollectionService : IActionFlowDataCollectionService
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient, so any named-client setup must use exactly
    /// this string.
    /// </summary>
    internal const string HttpClientName = "SilverAIDataCollection";

    private const string ApiPath = "api/action-flows";
    private const string Version = "1.0.0";
    /// <summary>
    /// Labels the hash scheme in the root entry and in every method entry; it is sent as a fixed
    /// string, not derived from the hash.
    /// </summary>
    private const string SemanticHashVersion = "sha256-canonical-yaml-v1";
    /// <summary>
    /// Matches $$Secret:…$$, $$Env:…$$ and $$AppEnv:…$$ in any letter case, lazily up to the first
    /// closing $$; a match makes submission fail instead of being redacted, the same pattern the
    /// training sanitizer redacts.
    /// </summary>
    private static readonly Regex SensitiveAiSummaryReference = new(@"\$\$(Secret|Env|AppEnv):.*?\$\$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IActionFlowCompiler actionFlowCompiler;
    private readonly ISolutionService solutionService;
    private readonly ISilverLicenseHandler licenseHandler;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly JsonSerializerSettings jsonSettings;
    /// <summary>
    /// Read once here; a missing key leaves it null, and that only surfaces as an error when
    /// SubmitAsync checks it.
    /// </summary>
    private readonly string serverUrl;
    public ActionFlowDataCollectionService(
        IHttpClientFactory httpClientFactory,
        IActionFlowCompiler actionFlowCompiler,
        ISolutionService solutionService,
        ISilverLicenseHandler licenseHandler,
        IHttpContextAccessor httpContextAccessor,
        JsonSerializerSettings jsonSettings,
        IConfiguration configuration)
    {
        this.httpClientFactory = httpClientFactory;
        this.actionFlowCompiler = actionFlowCompiler;
        this.solutionService = solutionService;
        this.licenseHandler = licenseHandler;
        this.httpContextAccessor = httpContextAccessor;
        this.jsonSettings = jsonSettings;
        this.serverUrl = configuration["SilverAIDataCollection:ServerUrl"];
    }

    public async Task SubmitAsync(IAction action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Both a solution and a non-blank name are required, because the name goes into the
        // payload and into license authorization.
        var solution = this.solutionService.GetCurrentSolution()
            ?? throw new InvalidOperationException("No current Silver solution is available.");
        var solutionName = solution.Configuration?.SolutionName;
        if (string.IsNullOrWhiteSpace(solutionName))
        {
            throw new InvalidOperationException("The current solution has no solution name.");
        }

        var licenseKey = this.licenseHandler.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new InvalidOperationException("The Silver license JWT is not available.");
        }

        // A key that fails validation gets one refresh through AuthorizeToken, which needs the
        // caller's remote IP, so outside an HTTP request this path throws; the refreshed key is
        // validated again and replaces the original for the Bearer header.
        if (!this.licenseHandler.ValidateLicense(licenseKey))
        {
            var userIp = this.httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
            if (string.IsNullOrWhiteSpace(userIp))
            {
                throw new InvalidOperationException("The user IP address is unavailable for Silver license authorization.");
            }

            licenseKey = await this.licenseHandler.AuthorizeToken(licenseKey, solutionName, userIp);
            if (string.IsNullOrWhiteSpace(licenseKey) || !this.licenseHandler.ValidateLicense(licenseKey))
            {
                // ValidationError takes precedence over Error; if both are blank, the message
                // carries no detail.
                var licenseError = this.licenseHandler.ValidationError ?? this.licenseHandler.Error;
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(licenseError)
                    ? "The Silver license could not be authorized."
                    : $"The Silver license could not be authorized: {licenseError}");
            }
        }

        // The URL is checked only after the license steps, so a license problem is reported ahead
        // of a configuration problem.
        if (!Uri.TryCreate(this.serverUrl, UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException("SilverAIDataCollection:ServerUrl must be configured as an absolute URL.");
        }

        // The root's summary is checked before any compile work; referenced methods are checked
        // inside CollectMethodActions.
        EnsureAiSummaryIsSafe(action);
        var decompilation = this.actionFlowCompiler.Decompile(action);
        var serializer = JsonSerializer.Create(this.jsonSettings);
        // Null configuration actions count as none, so a root that references any method then
        // fails with a not-found error.
        var methodActions = this.CollectMethodActions(action, this.solutionService.GetSolutionConfigurations(solution)?.Actions, serializer);

        // YamlVersion falls back to 1 when the compiler returns no specification;
        // IsEligibleForLearning is always sent as true.
        var payload = new ActionFlowSubmission
        {
            SolutionName = solutionName,
            Version = Version,
            ActionFlows = JToken.FromObject(action, serializer),
            ValidatedActionYaml = decompilation.CanonicalYaml,
            YamlVersion = decompilation.Specification?.Version ?? 1,
            HashVersion = SemanticHashVersion,
            SemanticHash = decompilation.SemanticHash,
            MethodActions = JArray.FromObject(methodActions),
            IsEligibleForLearning = true
        };

        // new Uri(baseUri, ApiPath) resolves relatively: a base path ending in a slash keeps its
        // last segment, while a base path without a trailing slash has that segment replaced by
        // the API path.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, ApiPath));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
        request.Content = new StringContent(JsonConvert.SerializeObject(payload, this.jsonSettings), System.Text.Encoding.UTF8, "application/json");

        var client = this.httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.SendAsync(request, cancellationToken);
        // Any non-success status throws HttpRequestException; the response body is not read.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Breadth-first walk over method references, starting from the root. collectedIds is seeded
    /// with the root's id, so a method that calls back into the root is not collected, and each id
    /// is processed once. Example: root calls A and B, and A calls B and C; the queue runs A, B, B,
    /// C, the second B is skipped, and the result is A, B, C.
    /// </summary>
    private List<MethodActionSubmission> CollectMethodActions(IAction root, IEnumerable<IAction>? solutionActions, JsonSerializer serializer)
    {
        var methods = (solutionActions ?? Array.Empty<IAction>()).OfType<MethodAction>().ToList();
        var collected = new List<MethodActionSubmission>();
        var collectedIds = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(root.ActionId)) collectedIds.Add(root.ActionId);
        var queue = new Queue<string>(GetReferencedMethodIds(root));

        while (queue.Count > 0)
        {
            var methodId = queue.Dequeue();
            if (!collectedIds.Add(methodId)) continue;

            // Lookup is ordinal among MethodAction entries only; zero matches and several matches
            // both throw, so referenced ids must be unique in the solution.
            var matches = methods.Where(method => string.Equals(method.ActionId, methodId, StringComparison.Ordinal)).ToList();
            if (matches.Count != 1)
            {
                throw new InvalidOperationException(matches.Count == 0
                    ? $"Referenced method '{methodId}' does not exist in the current solution."
                    : $"Referenced method ID '{methodId}' is not unique in the current solution.");
            }

            var method = matches[0];
            if (!method.Published) throw new InvalidOperationException($"Referenced method '{methodId}' is not published.");
            EnsureAiSummaryIsSafe(method);

            // The nested list is both enqueued and stored as ReferencedMethodIds, so it keeps ids
            // even when those methods were already collected or are the root.
            var nestedReferences = GetReferencedMethodIds(method);
            foreach (var nested in nestedReferences) queue.Enqueue(nested);

            var decompilation = this.actionFlowCompiler.Decompile(method);
            collected.Add(new MethodActionSubmission
            {
                MethodId = method.ActionId!,
                ActionFlows = JToken.FromObject(method, serializer),
                ValidatedActionYaml = decompilation.CanonicalYaml,
                YamlVersion = decompilation.Specification?.Version ?? 1,
                HashVersion = SemanticHashVersion,
                SemanticHash = decompilation.SemanticHash,
                ReferencedMethodIds = nestedReferences
            });
        }

        return collected;
    }

    /// <summary>
    /// Only starting actions with a non-empty AiSummary are inspected; any other action passes.
    /// </summary>
    private static void EnsureAiSummaryIsSafe(IAction action)
    {
        if (action is IStartingAction { AiSummary: { Length: > 0 } summary } && SensitiveAiSummaryReference.IsMatch(summary))
        {
            throw new InvalidOperationException("AiSummary must not contain secret or environment-variable references.");
        }
    }

    /// <summary>
    /// Collects caller ids from GetChildrenOfType, plus a UserAction's visibility and enable
    /// callers. It drops blank ids and removes duplicates ordinally, keeping first-seen order.
    /// </summary>
    private static List<string> GetReferencedMethodIds(IAction action)
    {
        var callers = action.GetChildrenOfType<MethodCallerAction>().ToList();
        if (action is UserAction userAction)
        {
            if (userAction.VisibilityMethod is not null) callers.Add(userAction.VisibilityMethod);
            if (userAction.EnableMethod is not null) callers.Add(userAction.EnableMethod);
        }

        return callers
            .Select(caller => caller.MethodId)
            .Where(methodId => !string.IsNullOrWhiteSpace(methodId))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// JSON body of the POST; JsonProperty fixes the wire names whatever naming the shared settings
    /// would apply.
    /// </summary>
    private sealed class ActionFlowSubmission
    {
        [JsonProperty("solutionName")]
        public string? SolutionName { get; init; }

        [JsonProperty("version")]
        public string? Version { get; init; }

        [JsonProperty("actionFlows")]
        public JToken? ActionFlows { get; init; }

        [JsonProperty("validatedActionYaml")]
        public string? ValidatedActionYaml { get; init; }

        [JsonProperty("yamlVersion")]
        public int YamlVersion { get; init; }

        [JsonProperty("hashVersion")]
        public string? HashVersion { get; init; }

        [JsonProperty("semanticHash")]
        public string? SemanticHash { get; init; }

        [JsonProperty("methodActions")]
        public JArray? MethodActions { get; init; }

        [JsonProperty("isEligibleForLearning")]
        public bool IsEligibleForLearning { get; init; }
    }

    /// <summary>
    /// One entry per collected method; ReferencedMethodIds defaults to an empty array, so it
    /// serializes as [] rather than null.
    /// </summary>
    private sealed class MethodActionSubmission
    {
        [JsonProperty("methodId")]
        public string? MethodId { get; init; }

        [JsonProperty("actionFlows")]
        public JToken? ActionFlows { get; init; }

        [JsonProperty("validatedActionYaml")]
        public string? ValidatedActionYaml { get; init; }

        [JsonProperty("yamlVersion")]
        public int YamlVersion { get; init; }

        [JsonProperty("hashVersion")]
        public string? HashVersion { get; init; }

        [JsonProperty("semanticHash")]
        public string? SemanticHash { get; init; }

        [JsonProperty("referencedMethodIds")]
        public IReadOnlyList<string> ReferencedMethodIds { get; init; } = Array.Empty<string>();
    }
}
