using System.Collections.Concurrent;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.OAuth;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.OAuth;

/// <summary>
/// Handles OAuth token refresh operations for plugin credentials.
/// Maintains per-user locks to prevent concurrent refresh storms.
/// </summary>
public sealed class PluginTokenRefreshService : IPluginTokenRefreshService, IDisposable
{
    private readonly IPluginOAuthFlowService _oauthFlowService;
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly ILogger<PluginTokenRefreshService> _logger;

    /// <summary>
    /// Lock stripes keyed by a hash of the user+plugin key.
    /// Striping (rather than an unbounded per-key dictionary of semaphores) bounds memory
    /// under high cardinality; refreshes are rare so stripe contention is negligible.
    /// </summary>
    private static readonly SemaphoreSlim[] s_lockStripes = Enumerable.Range(0, 64)
        .Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    /// <summary>
    /// Buffer time before token expiry to trigger proactive refresh.
    /// Refresh tokens when they have 60 seconds left to ensure completion before expiry.
    /// </summary>
    private static readonly TimeSpan EarlyRefreshBuffer = TimeSpan.FromSeconds(60);

    public PluginTokenRefreshService(
        IPluginOAuthFlowService oauthFlowService,
        IUserCredentialResolver credentialResolver,
        ILogger<PluginTokenRefreshService> logger)
    {
        _oauthFlowService = oauthFlowService ?? throw new ArgumentNullException(nameof(oauthFlowService));
        _credentialResolver = credentialResolver ?? throw new ArgumentNullException(nameof(credentialResolver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Refreshes an expired OAuth token if a refresh_token is available.
    /// Returns the original credentials unchanged if no refresh is needed or possible.
    /// </summary>
    public async Task<OAuthTokenRefreshResult> EnsureValidTokenAsync(
        ScopeContext context,
        string pluginName,
        JsonDocument credentials,
        CancellationToken ct = default)
    {
        var root = credentials.RootElement;

        // Try to extract OAuth fields from the credentials payload
        var (refreshToken, expiresAt) = ExtractOAuthFields(root);

        // No refresh_token = not an OAuth token or non-refreshable; skip
        if (string.IsNullOrEmpty(refreshToken))
        {
            return new OAuthTokenRefreshResult { Credentials = credentials };
        }

        // No expiry metadata = don't attempt proactive refresh (provider may not return expires_in)
        if (!expiresAt.HasValue)
        {
            return new OAuthTokenRefreshResult { Credentials = credentials };
        }

        // Check if token has expired (or is about to expire within buffer)
        var isExpiring = DateTime.UtcNow >= expiresAt.Value - EarlyRefreshBuffer;
        if (!isExpiring)
        {
            return new OAuthTokenRefreshResult { Credentials = credentials };
        }

        // Detect provider from endpoint or issuer in the credentials
        var provider = DetectProvider(root) ?? DetectProviderFromPluginName(pluginName);
        if (provider == null)
        {
            _logger.LogWarning("Cannot determine OAuth provider for plugin {Plugin}, skipping token refresh", pluginName);
            return new OAuthTokenRefreshResult { Credentials = credentials };
        }

        // Per-user-per-plugin lock stripe to prevent concurrent refresh storms. Keyed
        // by userId+pluginName and hashed onto a fixed set of stripes.
        var lockKey = context.UserId + ":" + pluginName;
        // The cast to uint keeps a negative hash code from producing a negative index, so the
        // result always falls in 0..63. Distinct keys that land on the same stripe serialize their
        // refreshes against each other, which is harmless but not parallel.
        var refreshLock = s_lockStripes[(uint)lockKey.GetHashCode() % (uint)s_lockStripes.Length];

        // Waiting can throw on cancellation before the try block is entered, so the finally clause
        // never releases a stripe that was never acquired.
        await refreshLock.WaitAsync(ct);
        try
        {
            // Double-check expiry after acquiring lock; another concurrent call may have refreshed
            var freshCredentials = await TryReResolveAsync(context, pluginName, ct);
            if (freshCredentials is not null)
            {
                var (freshRefreshToken, freshExpiresAt) = ExtractOAuthFields(freshCredentials.RootElement);

                // A fresh copy with no expiry is not treated as fresh, so the refresh still goes
                // ahead using its refresh_token.
                bool isFresh = freshExpiresAt.HasValue && DateTime.UtcNow < freshExpiresAt.Value - EarlyRefreshBuffer;
                if (isFresh)
                {
                    _logger.LogDebug(
                        "OAuth token for plugin {Plugin}, user {User} already refreshed by a concurrent caller",
                        pluginName, context.UserId);

                    return new OAuthTokenRefreshResult
                    {
                        WasRefreshed = false,
                        Credentials = freshCredentials
                    };
                }

                // The rest of the method keeps using the pre-lock expiresAt for logging, and that
                // value can be stale after this swap.
                if (!string.IsNullOrEmpty(freshRefreshToken))
                {
                    // Pre-lock credentials may have been stale. Swap to latest refresh_token and credentials.
                    refreshToken = freshRefreshToken!;
                    root = freshCredentials.RootElement;
                }
            }

            _logger.LogInformation(
                "Refreshing expired OAuth token for plugin {Plugin}, user {User}, provider {Provider} (expired: {ExpiresAt})",
                pluginName, context.UserId, provider, expiresAt);

            // RefreshTokenAsync receives the tenant id, so the refresh goes through that tenant's
            // sign-in app settings for the provider.
            var result = await _oauthFlowService.RefreshTokenAsync(provider, refreshToken, context.TenantId, ct);

            if (!result.Success)
            {
                _logger.LogWarning(
                    "OAuth token refresh failed for plugin {Plugin}, user {User}: {Error}. Proceeding with existing token.",
                    pluginName, context.UserId, result.Error);

                // This returns the caller's original credentials rather than any re-read copy, so
                // the token handed back may be the expired one.
                return new OAuthTokenRefreshResult
                {
                    WasRefreshed = false,
                    Credentials = credentials,
                    Error = result.Error
                };
            }

            // Build updated credentials payload with new tokens
            var updatedCredentials = BuildUpdatedCredentials(root, result);

            // Re-store the refreshed credentials in the user's scope
            if (!await PersistRefreshedCredentialsAsync(context, pluginName, updatedCredentials, ct))
            {
                // The provider rotated the refresh token; if it cannot be persisted
                // the next op fails with invalid_grant. Surface it as an outcome,
                // but still return the usable in-memory token for the rest of this call.
                return new OAuthTokenRefreshResult
                {
                    WasRefreshed = true,
                    Credentials = updatedCredentials,
                    Error = "Refreshed token could not be persisted; the integration may require re-authorization"
                };
            }

            _logger.LogInformation(
                "OAuth token refreshed for plugin {Plugin}, user {User}. New expiry: {ExpiresAt}",
                pluginName, context.UserId, result.ExpiresAt);

            return new OAuthTokenRefreshResult
            {
                WasRefreshed = true,
                Credentials = updatedCredentials
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Token refresh exception for plugin {Plugin}, user {User}. Proceeding with existing token.",
                pluginName, context.UserId);

            return new OAuthTokenRefreshResult
            {
                WasRefreshed = false,
                Credentials = credentials,
                Error = ex.Message
            };
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Detects the OAuth provider from plugin name as a fallback when credentials don't contain endpoint information.
    /// </summary>
    private static string? DetectProviderFromPluginName(string pluginName)
    {
        if (string.IsNullOrEmpty(pluginName))
            return null;

        var lowerName = pluginName.ToLowerInvariant();

        // Matching is by substring, so any plugin name that contains "google", for example
        // "my-google-sync", maps to the google provider.
        if (lowerName.Contains("google") || lowerName.Contains("gdrive") || lowerName.Contains("gmail"))
            return "google";

        if (lowerName.Contains("microsoft") || lowerName.Contains("onedrive") || lowerName.Contains("outlook") || lowerName.Contains("msgraph"))
            return "microsoft";

        return null;
    }

    /// <summary>
    /// Detects the OAuth provider from the credentials payload.
    /// Checks the provider field, tokenEndpoint/token_endpoint fields, or the scopes array.
    /// </summary>
    private static string? DetectProvider(JsonElement root)
    {
        // Check explicit provider field
        if (root.TryGetProperty("provider", out var providerElem))
        {
            // GetString throws when "provider" holds a non-string value such as a number. That
            // exception escapes EnsureValidTokenAsync, because this call happens before the try
            // block.
            var val = providerElem.GetString();
            if (!string.IsNullOrEmpty(val))
                return val;
        }

        // Check tokenEndpoint / token_endpoint for known providers
        if (root.TryGetProperty("tokenEndpoint", out var tokenEndpointElem) ||
            root.TryGetProperty("token_endpoint", out tokenEndpointElem))
        {
            var endpoint = tokenEndpointElem.GetString() ?? string.Empty;
            if (endpoint.Contains("googleapis.com", StringComparison.OrdinalIgnoreCase) ||
                endpoint.Contains("google.com", StringComparison.OrdinalIgnoreCase))
                return "google";

            if (endpoint.Contains("microsoftonline.com", StringComparison.OrdinalIgnoreCase) ||
                endpoint.Contains("login.microsoft.com", StringComparison.OrdinalIgnoreCase))
                return "microsoft";
        }

        // Check scopes array for provider-specific scopes
        if (root.TryGetProperty("scopes", out var scopesElem) && scopesElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var scope in scopesElem.EnumerateArray())
            {
                var scopeVal = scope.GetString() ?? string.Empty;
                // The Google check runs first for each scope, so a googleapis.com scope decides
                // the result before any later Microsoft scope is seen. A bare "offline_access"
                // scope alone is enough to pick microsoft.
                if (scopeVal.Contains("googleapis.com", StringComparison.OrdinalIgnoreCase))
                    return "google";
                if (scopeVal.Contains("graph.microsoft.com", StringComparison.OrdinalIgnoreCase) ||
                    scopeVal.StartsWith("Mail.", StringComparison.Ordinal) ||
                    scopeVal.StartsWith("Files.", StringComparison.Ordinal) ||
                    scopeVal.Equals("offline_access", StringComparison.OrdinalIgnoreCase))
                    return "microsoft";
            }
        }

        return null;
    }

    /// <summary>
    /// Builds an updated JSON document by merging existing credentials with refreshed tokens.
    /// Preserves original custom fields while updating access_token, refresh_token, and expires_at/expiresAt.
    /// </summary>
    private static JsonDocument BuildUpdatedCredentials(JsonElement original, OAuthTokenResult refreshResult)
    {
        // Parse original JSON preserving all fields
        var dict = new Dictionary<string, object?>();
        // EnumerateObject throws unless the root is a JSON object, so the credentials payload must
        // be an object.
        foreach (var prop in original.EnumerateObject())
        {
            dict[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => JsonSerializer.Deserialize<JsonElement>(prop.Value.GetRawText())
            };
        }

        // Update access_token / accessToken
        if (!string.IsNullOrEmpty(refreshResult.AccessToken))
        {
            if (dict.ContainsKey("access_token")) dict["access_token"] = refreshResult.AccessToken;
            if (dict.ContainsKey("accessToken")) dict["accessToken"] = refreshResult.AccessToken;
            // When both spellings exist, both are updated. When neither exists, camelCase is
            // added.
            if (!dict.ContainsKey("access_token") && !dict.ContainsKey("accessToken"))
                dict["accessToken"] = refreshResult.AccessToken;
        }

        // Update refresh_token / refreshToken
        if (!string.IsNullOrEmpty(refreshResult.RefreshToken))
        {
            if (dict.ContainsKey("refresh_token")) dict["refresh_token"] = refreshResult.RefreshToken;
            if (dict.ContainsKey("refreshToken")) dict["refreshToken"] = refreshResult.RefreshToken;
            if (!dict.ContainsKey("refresh_token") && !dict.ContainsKey("refreshToken"))
                dict["refreshToken"] = refreshResult.RefreshToken;
        }

        // Update expires_at / expiresAt
        if (refreshResult.ExpiresAt.HasValue)
        {
            // The "O" round-trip format keeps the DateTime kind, so the value parses back to the
            // same instant in ExtractOAuthFields.
            var expiresStr = refreshResult.ExpiresAt.Value.ToString("O"); // ISO 8601
            if (dict.ContainsKey("expires_at")) dict["expires_at"] = expiresStr;
            if (dict.ContainsKey("expiresAt")) dict["expiresAt"] = expiresStr;
            if (!dict.ContainsKey("expires_at") && !dict.ContainsKey("expiresAt"))
                dict["expiresAt"] = expiresStr;
        }

        var json = JsonSerializer.Serialize(dict);
        return JsonDocument.Parse(json);
    }

    /// <summary>
    /// Extracts refresh_token and expires_at from the credentials payload.
    /// Checks snake_case and camelCase field names.
    /// </summary>
    private static (string? RefreshToken, DateTime? ExpiresAt) ExtractOAuthFields(JsonElement root)
    {
        string? refreshToken = null;
        // When both spellings are present, camelCase wins, matching the read order used for
        // expiresAt.
        if (root.TryGetProperty("refreshToken", out var rtElem) ||
            root.TryGetProperty("refresh_token", out rtElem))
        {
            refreshToken = rtElem.GetString();
        }

        DateTime? expiresAt = null;
        if (root.TryGetProperty("expiresAt", out var eaElem) ||
            root.TryGetProperty("expires_at", out eaElem))
        {
            // A string without an offset parses as local time and is then converted to UTC. An
            // unparseable string leaves expiresAt null, which skips refresh.
            if (eaElem.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(eaElem.GetString(), out var parsed))
            {
                expiresAt = parsed.ToUniversalTime();
            }
            else if (eaElem.ValueKind == JsonValueKind.Number &&
                     eaElem.TryGetInt64(out var unixTimestamp))
            {
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
            }
        }

        return (refreshToken, expiresAt);
    }

    /// <summary>
    /// Re-reads the stored credential via the boundary so the in-lock freshness check sees the
    /// current state. Returns null on any read failure or missing credential, which the caller
    /// treats the same as "no concurrent refresh happened".
    /// </summary>
    private async Task<JsonDocument?> TryReResolveAsync(ScopeContext context, string pluginName, CancellationToken ct)
    {
        try
        {
            var dict = await _credentialResolver.GetAsync<Dictionary<string, object?>>(context, pluginName, ct);
            // An empty dictionary is treated like a missing credential.
            if (dict is null || dict.Count == 0) return null;
            var json = JsonSerializer.Serialize(dict);
            return JsonDocument.Parse(json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Credential re-read under refresh lock failed for plugin {Plugin}, user {User}; using pre-lock values",
                pluginName, context.UserId);
            return null;
        }
    }

    /// <summary>
    /// Persists the refreshed credential through the generic boundary with short bounded retries. A
    /// failure after IdP success means the rotated refresh token was lost, so it is logged at
    /// Error and reported to the caller via the boolean return.
    /// </summary>
    private async Task<bool> PersistRefreshedCredentialsAsync(
        ScopeContext context,
        string pluginName,
        JsonDocument updatedCredentials,
        CancellationToken ct)
    {
        // Values come back as JsonElement boxed in object, so the stored shape matches the JSON
        // that was built.
        var dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(
            updatedCredentials.RootElement.GetRawText());
        if (dict is null) return false;

        // Three attempts with small backoff: common transient causes (momentary DB/network blip)
        // clear without needing a 401 retry later. Total worst-case ~1.3s before declaring failure.
        var backoff = new[] { TimeSpan.Zero, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(1) };
        Exception? lastError = null;
        for (int attempt = 0; attempt < backoff.Length; attempt++)
        {
            if (backoff[attempt] > TimeSpan.Zero)
            {
                // A cancelled delay throws OperationCanceledException out of the loop rather than
                // counting as a failed attempt.
                await Task.Delay(backoff[attempt], ct);
            }
            try
            {
                await _credentialResolver.SetAsync(context, pluginName, dict, ct);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        _logger.LogError(lastError,
            "Failed to persist refreshed OAuth credentials for plugin {Plugin}, user {User} after {Attempts} attempts. If the provider rotated the refresh token, the integration will fail on the next operation and require re-authorization.",
            pluginName, context.UserId, backoff.Length);
        return false;
    }

    public void Dispose()
    {
        // Lock stripes are process-lifetime
    }
}
