/*
 * Attaches credentials to outgoing HTTP requests according to an authorization profile, and for
 * OAuth2 profiles obtains, refreshes, caches and stores access tokens. Tokens live in the injected
 * token store and in a bounded memory cache, keyed by solution, profile, scope and user.
 * Interactive logins run in three calls: CreateLoginTicket caches a pending flow under a ticket,
 * StartLogin exchanges the ticket for a state and builds the provider URL, and CompleteLoginAsync
 * trades the returned code for tokens. Work on one key is serialized by one of 128 semaphores
 * chosen by hashing the key, and ClearProfileAsync takes all of them at once. A 401 from a remote
 * service marks the rejected access token expired so the next acquisition refreshes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Silver.Models.Authorizations;
using Silver.Security;

namespace Silver.Services.Authorizations
{
    public sealed class OutgoingAuthorizationService : IDisposable
    {
        private readonly HttpClient client;
        private readonly IAuthorizationTokenStore store;
        private readonly TimeProvider clock;

        // Bounded cache for tokens and pending logins; every entry counts as size 1.
        private readonly MemoryCache cache = new(new MemoryCacheOptions { SizeLimit = 4096 });
        /// <summary>
        /// Maps every key written by Remember to "solutionId:profileId", so ClearProfileAsync can
        /// find a profile's token cache entries without enumerating the MemoryCache itself.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> cachedProfiles = new();
        /// <summary>
        /// Striped locks: each key hashes to one of these 128 gates, so unrelated keys may share a
        /// gate, which only serializes them and never mixes their data.
        /// </summary>
        private readonly SemaphoreSlim[] gates = Enumerable.Range(0, 128).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
        /// <summary>
        /// Makes the lookup and removal of a ticket or state one step, so concurrent calls cannot
        /// both consume the same ticket or state.
        /// </summary>
        private readonly object flowLock = new();

        /// <summary>
        /// A null clock falls back to TimeProvider.System, so every expiry check reads real UTC
        /// time unless another provider is passed.
        /// </summary>
        public OutgoingAuthorizationService(HttpClient client, IAuthorizationTokenStore store, TimeProvider clock = null)
        {
            this.client = client;
            this.store = store;
            this.clock = clock ?? TimeProvider.System;
        }

        /// <summary>
        /// Builds the store and cache key as a JSON array, so ids containing separators cannot
        /// collide; for example a user-scoped profile "p1" in solution "s1" for user "u7" gives
        /// ["s1","p1","User","u7"]. Any other scope puts the literal "app" in the last slot, so all
        /// users share one token. A user-scoped profile without a userId throws
        /// AuthorizationRequiredException before any lock is taken.
        /// </summary>
        private static string Key(string solutionId, AuthorizationProfile profile, string userId)
        {
            if (string.IsNullOrWhiteSpace(solutionId) || string.IsNullOrWhiteSpace(profile.ProfileId)) throw new InvalidOperationException("A solution and profile are required.");
            if (profile.Scope == AuthorizationScope.User && string.IsNullOrWhiteSpace(userId)) throw new AuthorizationRequiredException(solutionId, profile.ProfileId, false);
            return JsonConvert.SerializeObject(new[] { solutionId, profile.ProfileId, profile.Scope.ToString(), profile.Scope == AuthorizationScope.User ? userId : "app" });
        }

        /// <summary>
        /// Hashes type, scope, provider and OAuth2 settings but not ProfileId; a stored record
        /// whose fingerprint differs is treated as empty, so editing any of these settings discards
        /// earlier tokens.
        /// </summary>
        private static string Fingerprint(AuthorizationProfile profile) => AuthorizationTokenStore.Hash(JsonConvert.SerializeObject(new { profile.Type, profile.Scope, profile.Provider, profile.OAuth2 }));

        /// <summary>
        /// Non-OAuth profiles return at once. Every gate is taken in index order so no token
        /// operation can run during the clear; acquired counts the gates held, so if cancellation
        /// stops the loop partway the finally block releases only those, in reverse order.
        /// </summary>
        public async Task ClearProfileAsync(string solutionId, AuthorizationProfile profile, CancellationToken cancellationToken = default)
        {
            if (profile.Type != AuthorizationType.OAuth2) return;
            var acquired = 0;
            try
            {
                foreach (var gate in gates)
                {
                    await gate.WaitAsync(cancellationToken);
                    acquired++;
                }
                await store.ClearProfileAsync(solutionId, profile.ProfileId, Fingerprint(profile));
                // ConcurrentDictionary allows TryRemove while it is being enumerated, so matching
                // entries can be dropped inside the loop.
                foreach (var entry in cachedProfiles.Where(entry => entry.Value == solutionId + ":" + profile.ProfileId))
                {
                    cache.Remove("token:" + entry.Key);
                    cachedProfiles.TryRemove(entry.Key, out _);
                }
            }
            finally
            {
                for (var index = acquired - 1; index >= 0; index--) gates[index].Release();
            }
        }

        /// <summary>
        /// Casting the hash to uint before the modulo keeps negative hash codes in range; for
        /// example a hash of -5 becomes 4294967291, which modulo 128 selects gate 123.
        /// </summary>
        private SemaphoreSlim Gate(string key)
        {
            return gates[(int)((uint)StringComparer.Ordinal.GetHashCode(key) % (uint)gates.Length)];
        }

        // Return a valid access token, refresh it when possible, or run client_credentials.
        public async Task<string> GetAccessTokenAsync(string solutionId, AuthorizationProfile profile, string userId = null, CancellationToken cancellationToken = default)
        {
            Validate(solutionId, profile);
            // Only OAuth2 profiles have tokens to acquire; the other types are handled directly in
            // AuthorizeRequestAsync.
            if (profile.Type != AuthorizationType.OAuth2) throw new InvalidOperationException("Only OAuth profiles use access-token acquisition.");

            var key = Key(solutionId, profile, userId);
            var fingerprint = Fingerprint(profile);
            var gate = Gate(key);
            await gate.WaitAsync(cancellationToken);
            try
            {
                try
                {
                    // The cache is consulted first and the store only on a miss; a miss in both
                    // leaves stored null.
                    if (!cache.TryGetValue("token:" + key, out StoredAuthorization stored)) stored = await store.ReadAsync(solutionId, key);
                    // A null record or one written under another fingerprint is replaced by an
                    // empty record carrying the current fingerprint, so the next save overwrites
                    // the stale data.
                    if (stored?.Fingerprint != fingerprint) stored = new StoredAuthorization { Fingerprint = fingerprint, ProfileId = profile.ProfileId };
                    var tokens = stored.Tokens;
                    var now = clock.GetUtcNow().UtcDateTime;
                    // An access token is reused while it has no expiry or expires more than 30
                    // seconds from now; at 12:00:00 a token expiring at 12:00:20 is skipped and
                    // refreshed instead.
                    if (!string.IsNullOrWhiteSpace(tokens?.AccessToken) && (!tokens.ExpiresAtUtc.HasValue || tokens.ExpiresAtUtc.Value > now.AddSeconds(30)))
                    {
                        // Re-caching the record resets its 30-minute sliding expiration.
                        Remember(key, stored, solutionId, profile.ProfileId);
                        return tokens.AccessToken;
                    }

                    // A refresh token is used while present and unexpired, or when its expiry is
                    // unknown. On invalid_grant the catch clears the tokens, saves the emptied
                    // record and falls through to the steps below.
                    if (!string.IsNullOrWhiteSpace(tokens?.RefreshToken) && (!tokens.RefreshTokenExpiresAtUtc.HasValue || tokens.RefreshTokenExpiresAtUtc.Value > now))
                    {
                        try
                        {
                            // The previous token set is passed so the refresh token, its expiry
                            // and the granted scopes carry over when the provider omits them.
                            stored.Tokens = await ExchangeAsync(profile, new Dictionary<string, string>
                            {
                                ["grant_type"] = "refresh_token",
                                ["refresh_token"] = tokens.RefreshToken
                            }, tokens, cancellationToken);
                            await SaveAsync(solutionId, key, stored, profile.ProfileId);
                            return stored.Tokens.AccessToken;
                        }
                        catch (InvalidGrantException) { stored.Tokens = null; await SaveAsync(solutionId, key, stored, profile.ProfileId); }
                    }

                    // An authorization-code profile needs a user login, so once cached, stored and
                    // refresh options are exhausted the caller must start an interactive flow.
                    if (profile.OAuth2.GrantType == OAuth2GrantType.AuthorizationCode) throw new AuthorizationRequiredException(solutionId, profile.ProfileId);
                    try
                    {
                        // No previous tokens are passed, and an empty configured scope is left out
                        // of the form by ExchangeAsync.
                        stored.Tokens = await ExchangeAsync(profile, new Dictionary<string, string>
                        {
                            ["grant_type"] = "client_credentials",
                            ["scope"] = profile.OAuth2.Scopes
                        }, null, cancellationToken);
                    }
                    catch (InvalidGrantException exception)
                    {
                        throw new OutgoingAuthorizationProblemException(solutionId, profile.ProfileId, OutgoingAuthorizationFailure.TokenRequestFailed,
                            "The provider rejected the application grant. Check its client settings.", false, false, null, exception);
                    }
                    await SaveAsync(solutionId, key, stored, profile.ProfileId);
                    return stored.Tokens.AccessToken;
                }
                catch (HttpRequestException exception)
                {
                    // Failures from sending the request are reported as ConnectionFailed; invalid
                    // JSON, error responses and non-Bearer tokens from ExchangeAsync are reported
                    // as TokenRequestFailed.
                    throw new OutgoingAuthorizationProblemException(solutionId, profile.ProfileId, OutgoingAuthorizationFailure.ConnectionFailed,
                        "The authorization provider could not be reached.", false, false, null, exception);
                }
                catch (InvalidOperationException exception)
                {
                    throw new OutgoingAuthorizationProblemException(solutionId, profile.ProfileId, OutgoingAuthorizationFailure.TokenRequestFailed,
                        "The authorization provider did not issue a usable token. Check the profile and provider settings.", false, false, null, exception);
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Read-only check without a gate that reads the store directly and never refreshes.
        /// Non-OAuth profiles count as usable when validation returns no errors, and a missing user
        /// for a user-scoped profile returns false instead of throwing.
        /// </summary>
        public async Task<bool> HasUnexpiredCredentialsAsync(string solutionId, AuthorizationProfile profile, string userId = null)
        {
            if (profile == null || string.IsNullOrWhiteSpace(solutionId)) return false;
            if (profile.Type != AuthorizationType.OAuth2) return AuthorizationProfileValidation.Validate(profile, false).Count == 0;
            string key;
            try { key = Key(solutionId, profile, userId); }
            catch (AuthorizationRequiredException) { return false; }
            var stored = await store.ReadAsync(solutionId, key);
            // No 30-second margin applies here, and a token with no known expiry yields false
            // because the lifted comparison with null is false.
            return stored?.Fingerprint == Fingerprint(profile) && !string.IsNullOrWhiteSpace(stored.Tokens?.AccessToken) && stored.Tokens.ExpiresAtUtc > clock.GetUtcNow().UtcDateTime;
        }

        /// <summary>
        /// Each entry counts 1 toward the 4096 size limit and expires after 30 minutes without
        /// access; the cachedProfiles mapping is written alongside it.
        /// </summary>
        private void Remember(string key, StoredAuthorization stored, string solutionId, string profileId)
        {
            cachedProfiles[key] = solutionId + ":" + profileId;
            cache.Set("token:" + key, stored, new MemoryCacheEntryOptions { Size = 1, SlidingExpiration = TimeSpan.FromMinutes(30) });
        }

        /// <summary>
        /// The store is written before the cache, so if the write throws the cache keeps its
        /// previous entry.
        /// </summary>
        private async Task SaveAsync(string solutionId, string key, StoredAuthorization stored, string profileId)
        {
            stored.ProfileId = profileId;
            await store.WriteAsync(solutionId, key, stored);
            Remember(key, stored, solutionId, profileId);
        }

        /// <summary>
        /// Under the key's gate, overwrites the stored record with an empty one carrying the
        /// current fingerprint, then evicts the cache entry, so the next GetAccessTokenAsync must
        /// run client_credentials or require a login.
        /// </summary>
        public async Task ResetAsync(string solutionId, AuthorizationProfile profile, string userId = null, CancellationToken cancellationToken = default)
        {
            if (profile.Type != AuthorizationType.OAuth2) throw new InvalidOperationException("Only OAuth profiles have tokens to reset.");
            var key = Key(solutionId, profile, userId);
            var gate = Gate(key);
            await gate.WaitAsync(cancellationToken);
            try
            {
                await store.WriteAsync(solutionId, key, new StoredAuthorization { Fingerprint = Fingerprint(profile), ProfileId = profile.ProfileId });
                cache.Remove("token:" + key);
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// The initiator must be signed in, and Key is called only for its checks, which reject a
        /// user-scoped profile without a userId.
        /// </summary>
        public string CreateLoginTicket(string solutionId, AuthorizationProfile profile, string userId, string baseUri, string initiatorId)
        {
            if (string.IsNullOrWhiteSpace(initiatorId)) throw new InvalidOperationException("Sign in before starting authorization.");
            Validate(solutionId, profile);
            Key(solutionId, profile, userId);
            if (!profile.RequiresUserAuthorization) throw new InvalidOperationException("This profile does not require interactive authorization.");
            // The callback must pass ValidateUri: HTTPS, or HTTP only on loopback.
            var callback = AuthorizationCallback.GetUri(baseUri);
            ValidateUri(callback);
            // The profile is deep-copied through a JSON round trip, so later edits to the caller's
            // object do not reach the flow; it expires after five minutes both in the cache and
            // through ExpiresAtUtc.
            var ticket = RandomValue();
            var pending = new PendingFlow
            {
                SolutionId = solutionId,
                Profile = JsonConvert.DeserializeObject<AuthorizationProfile>(JsonConvert.SerializeObject(profile)),
                UserId = userId,
                InitiatorId = initiatorId,
                Callback = callback,
                Verifier = RandomValue(),
                ExpiresAtUtc = clock.GetUtcNow().UtcDateTime.AddMinutes(5)
            };
            cache.Set("ticket:" + ticket, pending, new MemoryCacheEntryOptions { Size = 1, AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) });
            return new Uri(new Uri(baseUri), "api/authorizations/start?ticket=" + ticket).AbsoluteUri;
        }

        /// <summary>
        /// The ticket is used only once and only by the initiator that created it. The same flow
        /// object moves to a new random state key with a ten-minute lifetime and records the
        /// correlation that CompleteLoginAsync must match.
        /// </summary>
        public AuthorizationLaunch StartLogin(string ticket, string correlation, string initiatorId)
        {
            PendingFlow pending;
            lock (flowLock)
            {
                if (ticket == null || !cache.TryGetValue("ticket:" + ticket, out pending) || pending.InitiatorId != initiatorId || pending.ExpiresAtUtc <= clock.GetUtcNow().UtcDateTime) throw new InvalidOperationException("Authorization link expired. Run Test again.");
                cache.Remove("ticket:" + ticket);
            }
            var state = RandomValue();
            pending.Correlation = correlation;
            pending.ExpiresAtUtc = clock.GetUtcNow().UtcDateTime.AddMinutes(10);
            cache.Set("state:" + state, pending, new MemoryCacheEntryOptions { Size = 1, AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10) });
            var settings = pending.Profile.OAuth2;
            var query = new Dictionary<string, string>
            {
                ["response_type"] = "code",
                ["client_id"] = settings.ClientId,
                ["redirect_uri"] = pending.Callback,
                ["scope"] = settings.Scopes,
                ["state"] = state
            };
            if (settings.UsePkce)
            {
                // PKCE S256 challenge: base64url of SHA-256 over the verifier; ASCII encoding is
                // exact because RandomValue yields only base64url characters.
                query["code_challenge"] = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(pending.Verifier)));
                query["code_challenge_method"] = "S256";
            }
            var builder = new UriBuilder(settings.AuthorizationEndpoint);
            // Query parameters already on the authorization endpoint are kept, and ours overwrite
            // any with the same name.
            var parameters = QueryHelpers.ParseQuery(builder.Query).ToDictionary(pair => pair.Key, pair => pair.Value.ToString(), StringComparer.Ordinal);
            foreach (var pair in query) parameters[pair.Key] = pair.Value;
            // On a loopback authorization endpoint, always ask for the login prompt.
            if (builder.Uri.IsLoopback)
            {
                // Existing prompt values are kept and "login" is appended once; for example
                // "consent" becomes "consent login".
                var prompts = parameters.TryGetValue("prompt", out var existing)
                    ? existing.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()
                    : new List<string>();
                if (!prompts.Contains("login", StringComparer.Ordinal)) prompts.Add("login");
                parameters["prompt"] = string.Join(" ", prompts);
            }
            // Clearing the query stops AddQueryString from duplicating the parameters merged
            // above.
            builder.Query = "";
            return new AuthorizationLaunch { State = state, Url = QueryHelpers.AddQueryString(builder.Uri.AbsoluteUri, parameters) };
        }

        /// <summary>
        /// The state is removed under the lock before the provider error is examined, so a denied
        /// or failed callback cannot be replayed with the same state; the correlation must be
        /// non-empty and equal to the one StartLogin stored.
        /// </summary>
        public async Task CompleteLoginAsync(string state, string correlation, string code, string error, CancellationToken cancellationToken = default)
        {
            PendingFlow flow;
            lock (flowLock)
            {
                if (string.IsNullOrEmpty(state) || !cache.TryGetValue("state:" + state, out flow) || flow.ExpiresAtUtc <= clock.GetUtcNow().UtcDateTime || string.IsNullOrEmpty(correlation) || flow.Correlation != correlation)
                    throw new InvalidOperationException("Authorization callback is invalid or expired. Run Test again.");
                cache.Remove("state:" + state);
            }
            if (!string.IsNullOrEmpty(error) || string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Authorization was cancelled or denied by the provider.");
            // The key and fingerprint come from the profile copied at ticket time; if the live
            // profile has changed since then, its fingerprint differs and these tokens are ignored
            // later.
            var key = Key(flow.SolutionId, flow.Profile, flow.UserId);
            var gate = Gate(key);
            await gate.WaitAsync(cancellationToken);
            try
            {
                // redirect_uri must equal the one sent in StartLogin, and the verifier is sent
                // only when PKCE was used there.
                var parameters = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["redirect_uri"] = flow.Callback
                };
                if (flow.Profile.OAuth2.UsePkce) parameters["code_verifier"] = flow.Verifier;
                var tokens = await ExchangeAsync(flow.Profile, parameters, null, cancellationToken);
                await SaveAsync(flow.SolutionId, key, new StoredAuthorization { Fingerprint = Fingerprint(flow.Profile), Tokens = tokens }, flow.Profile.ProfileId);
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// With BasicHeader the client credentials go in the Authorization header. Otherwise
        /// client_id is added to the caller's form, and client_secret only for PostBody, so any
        /// other mode sends the id alone.
        /// </summary>
        private async Task<OAuth2TokenSet> ExchangeAsync(AuthorizationProfile profile, Dictionary<string, string> form, OAuth2TokenSet previous, CancellationToken cancellationToken)
        {
            var settings = profile.OAuth2;
            using var request = new HttpRequestMessage(HttpMethod.Post, settings.TokenEndpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (settings.ClientAuthentication == OAuth2ClientAuthentication.BasicHeader)
            {
                // RFC 6749 §2.3.1: the id and secret are form-urlencoded before base64.
                var pair = FormEncode(settings.ClientId) + ":" + FormEncode(settings.ClientSecret);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
            }
            else
            {
                form["client_id"] = settings.ClientId;
                if (settings.ClientAuthentication == OAuth2ClientAuthentication.PostBody) form["client_secret"] = settings.ClientSecret;
            }
            // Empty values are dropped, so a blank scope or secret is omitted instead of sent
            // empty.
            request.Content = new FormUrlEncodedContent(form.Where(pair => !string.IsNullOrEmpty(pair.Value)));
            using var response = await client.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            JObject json;
            // A body that is not JSON becomes InvalidOperationException, which GetAccessTokenAsync
            // reports as TokenRequestFailed.
            try { json = JObject.Parse(body); }
            catch (JsonException) { throw new InvalidOperationException("The token endpoint did not return a valid JSON response."); }
            // invalid_grant is checked before the status code, so a 400 carrying it still reaches
            // the callers' special handling.
            if ((string)json["error"] == "invalid_grant") throw new InvalidGrantException();
            if (!response.IsSuccessStatusCode || json["error"] != null) throw new InvalidOperationException("Token request rejected (HTTP " + (int)response.StatusCode + "). Check the client settings and provider permissions.");
            var accessToken = (string)json["access_token"];
            // A missing token_type counts as Bearer; any other type is rejected.
            var tokenType = (string)json["token_type"] ?? "Bearer";
            if (string.IsNullOrWhiteSpace(accessToken) || !tokenType.Equals("Bearer", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The provider did not return a supported Bearer access token.");
            var now = clock.GetUtcNow().UtcDateTime;
            return new OAuth2TokenSet
            {
                AccessToken = accessToken,
                RefreshToken = (string)json["refresh_token"] ?? previous?.RefreshToken,
                TokenType = "Bearer",
                ObtainedAtUtc = now,
                ExpiresAtUtc = Expiry(json["expires_in"], now),
                RefreshTokenExpiresAtUtc = Expiry(json["refresh_token_expires_in"], now) ?? previous?.RefreshTokenExpiresAtUtc,
                GrantedScopes = (string)json["scope"] ?? previous?.GrantedScopes ?? settings.Scopes
            };
        }

        /// <summary>
        /// Accepts 1 to 315360000 seconds (3650 days): "3600" at 12:00 gives 13:00. Zero, negative,
        /// non-numeric, missing or larger values give null, which GetAccessTokenAsync treats as a
        /// token that never expires.
        /// </summary>
        private static DateTime? Expiry(JToken value, DateTime now)
        {
            return long.TryParse(value?.ToString(), out var seconds) && seconds > 0 && seconds <= 315360000 ? now.AddSeconds(seconds) : null;
        }

        // RFC 3986 percent-encode, but represent spaces as '+' (x-www-form-urlencoded)
        // before the base64 encoding done by the basic-header scheme.
        private static string FormEncode(string value) => Uri.EscapeDataString(value ?? "").Replace("%20", "+");

        /// <summary>
        /// 32 random bytes give 43 unpadded base64url characters, used for tickets, states and PKCE
        /// verifiers.
        /// </summary>
        public static string RandomValue() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// A null profile throws ProfileUnavailable; any validation error throws InvalidProfile
        /// without listing the errors.
        /// </summary>
        private static void Validate(string solutionId, AuthorizationProfile profile)
        {
            if (profile == null) throw new OutgoingAuthorizationProblemException(solutionId, null, OutgoingAuthorizationFailure.ProfileUnavailable, "The selected authorization profile is unavailable.");
            var errors = AuthorizationProfileValidation.Validate(profile, false);
            if (errors.Count > 0) throw new OutgoingAuthorizationProblemException(solutionId, profile.ProfileId, OutgoingAuthorizationFailure.InvalidProfile, "The selected authorization profile is incomplete or invalid.");
        }

        private static void ValidateUri(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidOperationException("Use an HTTPS endpoint (HTTP is allowed only on localhost).");
        }

        public async Task AuthorizeRequestAsync(string solutionId, AuthorizationProfile profile, string userId, HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            Validate(solutionId, profile);
            // The target is checked too, so credentials are attached only to HTTPS or loopback
            // HTTP addresses.
            ValidateUri(request.RequestUri.AbsoluteUri);
            switch (profile.Type)
            {
                case AuthorizationType.OAuth2:
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync(solutionId, profile, userId, cancellationToken));
                    break;
                case AuthorizationType.Basic:
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(profile.AppCredentials.Username + ":" + profile.AppCredentials.Password)));
                    break;
                case AuthorizationType.BearerToken:
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", profile.AppCredentials.BearerToken);
                    break;
                case AuthorizationType.ApiKey:
                    // Removing the header first replaces any value already on the request.
                    if (profile.ApiKey.Placement == ApiKeyPlacement.Header) { request.Headers.Remove(profile.ApiKey.Key); request.Headers.Add(profile.ApiKey.Key, profile.AppCredentials.ApiKeyValue); }
                    else
                    {
                        // The query is rebuilt with the key set, overwriting an existing parameter
                        // of the same name; profile types with no case here leave the request
                        // unchanged.
                        var uri = new UriBuilder(request.RequestUri);
                        var query = QueryHelpers.ParseQuery(uri.Query).ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
                        query[profile.ApiKey.Key] = profile.AppCredentials.ApiKeyValue;
                        uri.Query = "";
                        request.RequestUri = new Uri(QueryHelpers.AddQueryString(uri.Uri.AbsoluteUri, query));
                    }
                    break;
            }
        }

        /// <summary>
        /// With no test endpoint, an OAuth profile just acquires a token. Otherwise two GETs, one
        /// without credentials and one with them, are compared by status code. Only headers are
        /// read and redirects are not followed. The catches turn every exception, including
        /// cancellation, into a result message.
        /// </summary>
        public async Task<AuthorizationTestResult> TestAsync(string solutionId, AuthorizationProfile profile, string userId, CancellationToken cancellationToken = default)
        {
            try
            {
                Validate(solutionId, profile);
                if (string.IsNullOrWhiteSpace(profile.Test?.Endpoint))
                {
                    if (profile.Type == AuthorizationType.OAuth2) await GetAccessTokenAsync(solutionId, profile, userId, cancellationToken);
                    return new AuthorizationTestResult { Message = profile.Type == AuthorizationType.OAuth2 ? "OAuth token is available. Add a protected endpoint to verify API access." : "Enter a protected test endpoint." };
                }
                ValidateUri(profile.Test.Endpoint);
                using var anonymousRequest = new HttpRequestMessage(HttpMethod.Get, profile.Test.Endpoint);
                using var authenticatedRequest = new HttpRequestMessage(HttpMethod.Get, profile.Test.Endpoint);
                await AuthorizeRequestAsync(solutionId, profile, userId, authenticatedRequest, cancellationToken);
                using var anonymous = await client.SendAsync(anonymousRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                using var authorized = await client.SendAsync(authenticatedRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                var result = new AuthorizationTestResult { AnonymousStatus = (int)anonymous.StatusCode, AuthorizedStatus = (int)authorized.StatusCode };
                if ((result.AnonymousStatus == 401 || result.AnonymousStatus == 403) && authorized.IsSuccessStatusCode) result.Message = "Authentication verified: anonymous access was denied and authorized access succeeded.";
                else if (anonymous.IsSuccessStatusCode && authorized.IsSuccessStatusCode) result.Message = "Inconclusive: this endpoint also allows anonymous access.";
                else if (result.AuthorizedStatus == 401) { result.Message = "Credentials were rejected (401)."; if (profile.Type == AuthorizationType.OAuth2) { await ExpireRejectedTokenAsync(solutionId, profile, userId, authenticatedRequest.Headers.Authorization?.Parameter); result.Message += " Run Test again to refresh or authorize."; } }
                else if (result.AuthorizedStatus == 403) result.Message = "Access denied (403). Credentials may be valid but lack permission.";
                else result.Message = "Inconclusive. Check the HTTP statuses and endpoint; redirects are not followed.";
                return result;
            }
            catch (AuthorizationRequiredException exception) { return new AuthorizationTestResult { RequiresLogin = exception.CanSignIn, Message = exception.Message }; }
            catch (OutgoingAuthorizationProblemException exception) { return new AuthorizationTestResult { RequiresLogin = exception.CanSignIn, Message = exception.Message }; }
            catch (InvalidOperationException exception) { return new AuthorizationTestResult { Message = exception.Message }; }
            catch (Exception) { return new AuthorizationTestResult { Message = "Connection, token response, or storage failed. Check provider availability and server configuration." }; }
        }

        /// <summary>
        /// The caller owns and disposes the returned response. On 401 or 403 the response is
        /// disposed and a problem exception is thrown; the request is not retried.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(string solutionId, AuthorizationProfile profile, string userId, HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            await AuthorizeRequestAsync(solutionId, profile, userId, request, cancellationToken);
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                try
                {
                    // If expiring the token fails, the response is still disposed and the original
                    // exception rethrown.
                    if (profile.Type == AuthorizationType.OAuth2) await ExpireRejectedTokenAsync(solutionId, profile, userId, request.Headers.Authorization?.Parameter);
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
                response.Dispose();
                throw new OutgoingAuthorizationProblemException(solutionId, profile.ProfileId, OutgoingAuthorizationFailure.RequestRejected, "The remote service rejected this authorization (401).", false, false, 401);
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                response.Dispose();
                throw new OutgoingAuthorizationProblemException(solutionId, profile.ProfileId, OutgoingAuthorizationFailure.RequestForbidden, "The remote service denied access (403). Check the account or application permissions.", false, false, 403);
            }
            return response;
        }

        /// <summary>
        /// Expires the stored token only if it is the one the remote service rejected, so a token
        /// refreshed by a concurrent call in between is kept. MinValue makes GetAccessTokenAsync
        /// skip it and try the refresh token. This wait takes no cancellation token.
        /// </summary>
        internal async Task ExpireRejectedTokenAsync(string solutionId, AuthorizationProfile profile, string userId, string rejected)
        {
            var key = Key(solutionId, profile, userId);
            var gate = Gate(key);
            await gate.WaitAsync();
            try
            {
                var stored = await store.ReadAsync(solutionId, key);
                if (stored?.Fingerprint == Fingerprint(profile) && stored.Tokens?.AccessToken == rejected)
                {
                    stored.Tokens.ExpiresAtUtc = DateTime.MinValue;
                    await SaveAsync(solutionId, key, stored, profile.ProfileId);
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Disposes the injected HttpClient as well, so this instance owns it.
        /// </summary>
        public void Dispose()
        {
            client.Dispose();
            cache.Dispose();
            foreach (var gate in gates) gate.Dispose();
        }

        /// <summary>
        /// Everything a login carries from ticket to callback; ExpiresAtUtc is checked in addition
        /// to the cache's own expiration.
        /// </summary>
        private sealed class PendingFlow
        {
            public string SolutionId { get; set; }
            public string UserId { get; set; }
            public AuthorizationProfile Profile { get; set; }
            public string Callback { get; set; }
            public string Verifier { get; set; }
            public string Correlation { get; set; }
            public string InitiatorId { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
        }

        /// <summary>
        /// Raised by ExchangeAsync on invalid_grant; GetAccessTokenAsync catches it to clear
        /// refreshed tokens or to report a rejected application grant.
        /// </summary>
        private sealed class InvalidGrantException : Exception
        {
            public InvalidGrantException() { }
        }
    }
}
