using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.OAuth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Host.OAuth;

/// <summary>
/// Service that handles OAuth authorization flows for plugins.
/// Implements OAuth 2.0 with PKCE for secure authorization.
/// </summary>
public sealed class PluginOAuthFlowService : IPluginOAuthFlowService, IDisposable
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PluginOAuthOptions _options;
    private readonly ILogger<PluginOAuthFlowService> _logger;
    private readonly ConcurrentDictionary<string, OAuthPendingAuthorization> _pendingAuths = new();
    private readonly Timer _cleanupTimer;
    private readonly ITenantOAuthProviderStore? _tenantStore;

    public PluginOAuthFlowService(
        IHttpClientFactory httpClientFactory,
        IOptions<PluginOAuthOptions> options,
        ILogger<PluginOAuthFlowService> logger,
        ITenantOAuthProviderStore? tenantStore = null)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _tenantStore = tenantStore;

        // Cleanup expired pending authorizations every minute
        _cleanupTimer = new Timer(_ => CleanupExpiredPendingAuths(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <inheritdoc/>
    public IReadOnlyList<string> SupportedProviders =>
        _options.Providers.Keys.ToList().AsReadOnly();

    /// <summary>
    /// Resolves an OAuth provider's configuration for a given tenant.
    ///
    /// Lookup order:
    /// 1. The tenant's stored client for this provider — used whenever one
    ///    exists, regardless of any deployment-wide default.
    /// 2. The appsettings-backed shared config — the tenant-less fallback,
    ///    kept so single-tenant / self-hoster deployments without per-tenant
    ///    clients configured still work.
    ///
    /// A <paramref name="tenantId"/> of null means the call did not originate
    /// from a tenant (host-level callers) and only the appsettings fallback
    /// applies. Never throws on a missing config: returns null so the caller
    /// can produce its own "provider not configured" error.
    /// </summary>
    private async Task<OAuthProviderConfig?> ResolveProviderAsync(
        string provider, string? tenantId, CancellationToken ct)
    {
        // Tenant-first: when the call carries a tenant AND that tenant has its
        // own OAuth client for this provider, that client always wins — even
        // when a shared platform config (Providers[provider]) also exists.
        if (_tenantStore is not null && !string.IsNullOrWhiteSpace(tenantId))
        {
            // A tenant with no stored client for this provider gives null and falls through to the
            // shared config, so one tenant can mix its own clients with shared ones.
            var tenant = await _tenantStore.GetAsync(tenantId, provider, ct).ConfigureAwait(false);
            if (tenant is not null)
            {
                // The tenant record is a thin (clientId, clientSecret, tenant)
                // tuple — scopes / endpoints / redirect come from the provider
                // preset, completed with the platform's public base URL.
                var tenantScopes = _options.Providers.TryGetValue(provider, out var defaults)
                    ? defaults.DefaultScopes
                    : (IReadOnlyList<string>)[];

                // The tenant record supplies only the client id, the secret and the tenant; the
                // empty endpoints and redirect URI are placeholders for Complete to fill from the
                // provider preset and BaseUrl. Scopes come from the shared config for the same
                // provider, or stay empty when there is none.
                return OAuthProviderPresets.Complete(provider, new OAuthProviderConfig
                {
                    Name = provider,
                    DisplayName = string.Empty,
                    AuthorizationEndpoint = string.Empty,
                    TokenEndpoint = string.Empty,
                    ClientId = tenant.ClientId!,
                    ClientSecret = tenant.ClientSecret,
                    Tenant = tenant.Tenant,
                    DefaultScopes = tenantScopes,
                    RedirectUri = string.Empty,
                }, _options.BaseUrl);
            }
        }

        // Fallback: appsettings-backed config (single-tenant default / self-hosters).
        return _options.Providers.TryGetValue(provider, out var config) ? config : null;
    }

    /// <inheritdoc/>
    public async Task<OAuthAuthorizationResult> StartAuthorizationAsync(
        string provider,
        string pluginName,
        ScopeContext userContext,
        IReadOnlyList<string>? scopes = null,
        CancellationToken ct = default)
    {
        // The same resolution runs again in ExchangeCodeAsync with the tenant saved in the pending
        // record, so the code goes back to the client that issued it, provided the tenant's stored
        // client has not changed in between.
        var config = await ResolveProviderAsync(provider, userContext.TenantId, ct).ConfigureAwait(false)
            ?? throw new ArgumentException($"OAuth provider '{provider}' is not configured.", nameof(provider));

        // Generate PKCE challenge
        var (codeVerifier, codeChallenge) = GeneratePkce();

        // Generate state for CSRF protection
        var state = Guid.NewGuid().ToString("N");

        // Generate the double-submit CSRF nonce. High entropy (32 random
        // bytes → 44-char base64). The nonce binds an authorization REQUEST to
        // the BROWSER that made it, independently of the `state` value, which
        // is delivered out-of-band as a URL query parameter and can therefore
        // be forgery-injected via a link or referer.
        var csrfNonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        // A non-null empty list is kept as it is and sends an empty scope parameter; only null
        // falls back to DefaultScopes.
        var requestedScopes = scopes ?? config.DefaultScopes;

        // Build authorization URL
        var scopeString = string.Join(" ", requestedScopes);
        var authParams = new Dictionary<string, string>
        {
            ["client_id"] = config.ClientId,
            ["redirect_uri"] = config.RedirectUri,
            ["response_type"] = "code",
            ["scope"] = scopeString,
            ["state"] = state,
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256"
        };

        // Add any additional provider-specific parameters (e.g. offline_access)
        foreach (var (key, value) in config.AuthorizationParameters)
        {
            // Parameters already set by the core flow always win: a provider entry named
            // client_id, redirect_uri, state, code_challenge or any other key set above is
            // skipped, so configuration can never replace the PKCE challenge or the state.
            if (!authParams.ContainsKey(key))
            {
                authParams[key] = value;
            }
        }

        var queryString = string.Join("&", authParams.Select(kv =>
            $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));

        var authorizationUrl = $"{config.AuthorizationEndpoint}?{queryString}";

        // Store pending authorization
        var pendingAuth = new OAuthPendingAuthorization
        {
            State = state,
            Provider = provider,
            PluginName = pluginName,
            CodeVerifier = codeVerifier,
            UserContext = userContext,
            CreatedAt = DateTime.UtcNow,
            RequestedScopes = requestedScopes.ToList().AsReadOnly(),
            CsrfNonce = csrfNonce
        };

        // The state is a fresh GUID in "N" form (32 hex digits), so a clash with a live entry is
        // not expected; the entry stays until the callback takes it or the cleanup timer removes
        // it after PendingAuthTimeout.
        _pendingAuths[state] = pendingAuth;

        _logger.LogInformation(
            "Started OAuth flow for provider {Provider}, plugin {Plugin}, user {User} (state: {State})",
            provider, pluginName, userContext.UserId, state);

        return new OAuthAuthorizationResult
        {
            AuthorizationUrl = authorizationUrl,
            State = state,
            CodeVerifier = codeVerifier,
            CsrfNonce = csrfNonce
        };
    }

    /// <inheritdoc/>
    public async Task<OAuthExchangeResult> ExchangeCodeAsync(
        string code,
        string state,
        string? csrfNonce,
        CancellationToken ct = default)
    {
        // Retrieve and remove pending authorization (single-use)
        if (!_pendingAuths.TryRemove(state, out var pending))
        {
            // The record was removed before any check, so every later failure still uses up the
            // state; a replayed callback or a second try with a corrected cookie ends up here.
            _logger.LogWarning("No pending authorization found for state {State}", state);
            return new OAuthExchangeResult
            {
                Token = new OAuthTokenResult
                {
                    Success = false,
                    Error = "Invalid or expired OAuth state. Please try again."
                }
            };
        }

        // Double-submit CSRF check: the `state` string proves the request
        // was minted by this process, but it travelled out-of-band (URL query
        // parameter = `?state=<pending.State>`), so a forger could lift it via
        // link-injection or referer-leak and have a victim's browser complete
        // the swap. The nonce comes from a cookie bound to the browser that
        // ran `StartAuthorizationAsync`; it arrives here as `csrfNonce` and
        // the match is required.
        //
        // A pending record without a nonce skips this check.
        if (!string.IsNullOrEmpty(pending.CsrfNonce))
        {
            // A pending record that holds a nonce always needs one from the caller; null and empty
            // are refused alike, since an empty cookie cannot match a 44-character nonce.
            if (string.IsNullOrEmpty(csrfNonce))
            {
                _logger.LogWarning(
                    "OAuth callback for state {State} arrived without a CSRF cookie — refusing",
                    state);
                return new OAuthExchangeResult
                {
                    PendingAuth = pending,
                    Token = new OAuthTokenResult
                    {
                        Success = false,
                        Error = "Missing CSRF cookie — try the flow again from your browser."
                    }
                };
            }

            // Constant-time compare to deny a timing oracle on the nonce.
            var providedBytes = Encoding.UTF8.GetBytes(csrfNonce);
            var expectedBytes = Encoding.UTF8.GetBytes(pending.CsrfNonce);
            // FixedTimeEquals needs equal lengths to compare the contents, so the length check
            // comes first; only the length can leak through timing, and a real nonce is always 44
            // characters.
            if (providedBytes.Length != expectedBytes.Length
                || !CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes))
            {
                _logger.LogWarning(
                    "OAuth callback for state {State} carried a mismatched CSRF nonce — refusing",
                    state);
                return new OAuthExchangeResult
                {
                    PendingAuth = pending,
                    Token = new OAuthTokenResult
                    {
                        Success = false,
                        Error = "CSRF check failed — try the flow again."
                    }
                };
            }
        }

        // Check if authorization has expired
        if (DateTime.UtcNow - pending.CreatedAt > _options.PendingAuthTimeout)
        {
            // The expiry check runs after the TryRemove, so an expired record is dropped here even
            // if the cleanup timer has not run yet.
            _logger.LogWarning(
                "Pending authorization expired for state {State} (age: {Age})",
                state, DateTime.UtcNow - pending.CreatedAt);
            return new OAuthExchangeResult
            {
                PendingAuth = pending,
                Token = new OAuthTokenResult
                {
                    Success = false,
                    Error = "OAuth authorization has expired. Please try again."
                }
            };
        }

        // Tenant-aware lookup: use the tenant/installation the pending auth was
        // started in so the token exchanges against that tenant's OAuth client.
        var config = await ResolveProviderAsync(
            pending.Provider, pending.UserContext.TenantId, ct).ConfigureAwait(false);

        if (config is null)
        {
            return new OAuthExchangeResult
            {
                PendingAuth = pending,
                Token = new OAuthTokenResult
                {
                    Success = false,
                    Error = $"OAuth provider '{pending.Provider}' is not configured."
                }
            };
        }

        // Exchange code for tokens
        try
        {
            var tokenParams = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = config.RedirectUri,
                ["client_id"] = config.ClientId,
                ["code_verifier"] = pending.CodeVerifier
            };

            // Add client_secret for confidential clients
            if (!string.IsNullOrEmpty(config.ClientSecret))
            {
                // Public clients send no secret and rely on the PKCE verifier alone; an empty
                // secret is treated like a missing one.
                tokenParams["client_secret"] = config.ClientSecret;
            }

            var tokenResult = await PostTokenRequestAsync(
                config.TokenEndpoint, tokenParams, ct);

            // A failed token response is passed on unchanged, with its error text, and is not
            // thrown, so the catch below only handles transport and parsing failures.
            if (!tokenResult.Success)
            {
                return new OAuthExchangeResult
                {
                    PendingAuth = pending,
                    Token = tokenResult
                };
            }

            // Fetch user email if endpoint available
            if (!string.IsNullOrEmpty(config.UserInfoEndpoint) && !string.IsNullOrEmpty(tokenResult.AccessToken))
            {
                var userInfo = await FetchUserEmailAsync(config.UserInfoEndpoint, tokenResult.AccessToken, ct);
                if (userInfo is not null)
                {
                    // An e-mail lookup that fails or returns nothing leaves Email as it was, and
                    // the exchange still succeeds.
                    tokenResult = tokenResult with { Email = userInfo };
                }
            }

            _logger.LogInformation(
                "Successfully exchanged OAuth code for provider {Provider}, plugin {Plugin}, user {User}",
                pending.Provider, pending.PluginName, pending.UserContext.UserId);

            return new OAuthExchangeResult
            {
                PendingAuth = pending,
                Token = tokenResult
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "OAuth code exchange failed for provider {Provider}", pending.Provider);
            return new OAuthExchangeResult
            {
                PendingAuth = pending,
                Token = new OAuthTokenResult
                {
                    Success = false,
                    Error = $"Token exchange failed: {ex.Message}"
                }
            };
        }
    }

    /// <inheritdoc/>
    public async Task<OAuthTokenResult> RefreshTokenAsync(
        string provider,
        string refreshToken,
        string? tenantId = null,
        CancellationToken ct = default)
    {
        var config = await ResolveProviderAsync(provider, tenantId, ct).ConfigureAwait(false);

        if (config is null)
        {
            return new OAuthTokenResult
            {
                Success = false,
                Error = $"OAuth provider '{provider}' is not configured."
            };
        }

        try
        {
            var refreshParams = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = config.ClientId
            };

            if (!string.IsNullOrEmpty(config.ClientSecret))
            {
                refreshParams["client_secret"] = config.ClientSecret;
            }

            var result = await PostTokenRequestAsync(
                config.TokenEndpoint, refreshParams, ct);

            // If the provider didn't return a new refresh token, keep the original
            if (result.Success && string.IsNullOrEmpty(result.RefreshToken))
            {
                // Some providers rotate refresh tokens and some do not; when none comes back, the
                // old one is kept so that the caller's stored token is not lost.
                result = result with { RefreshToken = refreshToken };
            }

            if (result.Success)
            {
                _logger.LogDebug(
                    "Successfully refreshed OAuth token for provider {Provider}", provider);
            }
            else
            {
                _logger.LogWarning(
                    "OAuth token refresh failed for provider {Provider}: {Error}",
                    provider, result.Error);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "OAuth token refresh failed for provider {Provider}", provider);
            return new OAuthTokenResult
            {
                Success = false,
                Error = $"Token refresh failed: {ex.Message}"
            };
        }
    }

    private async Task<OAuthTokenResult> PostTokenRequestAsync(
        string tokenEndpoint,
        Dictionary<string, string> parameters,
        CancellationToken ct)
    {
        using var client = _httpClientFactory.CreateClient("PluginOAuth");
        using var content = new FormUrlEncodedContent(parameters);
        using var response = await client.PostAsync(tokenEndpoint, content, ct);

        // The body is read even on failure because the error fields come from it.
        var responseBody = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // Try to parse error from response
            string? errorMessage = null;
            try
            {
                // An error body that is not JSON raises here and is swallowed, and the status code
                // becomes the error text. For example, an HTML 502 page gives "Token request
                // failed with status BadGateway".
                using var errorDoc = JsonDocument.Parse(responseBody);
                errorMessage = errorDoc.RootElement.TryGetProperty("error_description", out var desc)
                    ? desc.GetString()
                    : errorDoc.RootElement.TryGetProperty("error", out var err)
                        ? err.GetString()
                        : null;
            }
            catch
            {
                // Response wasn't JSON, use status code
            }

            // Log only the provider's {error, error_description} fields — the
            // body sometimes echoes request parameters, which would otherwise
            // leak the client_id / verifier / data-access profile into the log.
            _logger.LogWarning("Token endpoint returned {StatusCode}: {Error}",
                response.StatusCode, errorMessage ?? "(no error field in response)");

            return new OAuthTokenResult
            {
                Success = false,
                Error = errorMessage ?? $"Token request failed with status {response.StatusCode}"
            };
        }

        // A success status with a body that is not JSON throws from here; the callers' try blocks
        // turn that into a failed result.
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        var accessToken = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
        var refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
        var tokenType = root.TryGetProperty("token_type", out var tt) ? tt.GetString() : null;

        DateTime? expiresAt = null;
        // An expires_in sent as a string or outside Int32 is ignored and leaves ExpiresAt null.
        // For example, 3600 gives an ExpiresAt one hour after the response was read.
        if (root.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out var expiresIn))
        {
            expiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
        }

        List<string>? scopes = null;
        if (root.TryGetProperty("scope", out var scopeElement))
        {
            // GetString throws if scope is not a JSON string, for example an array. A value such
            // as "read  write" splits into ["read", "write"] because empty entries are dropped.
            var scopeStr = scopeElement.GetString();
            if (!string.IsNullOrEmpty(scopeStr))
            {
                scopes = scopeStr.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        return new OAuthTokenResult
        {
            Success = !string.IsNullOrEmpty(accessToken),
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = expiresAt,
            TokenType = tokenType,
            Scopes = scopes?.AsReadOnly(),
            Error = string.IsNullOrEmpty(accessToken) ? "No access token in response" : null
        };
    }

    private async Task<string?> FetchUserEmailAsync(
        string userInfoEndpoint, string accessToken, CancellationToken ct)
    {
        try
        {
            using var client = _httpClientFactory.CreateClient("PluginOAuth");
            using var request = new HttpRequestMessage(HttpMethod.Get, userInfoEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var content = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(content);

            // Different providers return email in different fields
            if (doc.RootElement.TryGetProperty("email", out var email))
            {
                return email.GetString();
            }
            if (doc.RootElement.TryGetProperty("mail", out var mail))
            {
                return mail.GetString();
            }
            if (doc.RootElement.TryGetProperty("userPrincipalName", out var upn))
            {
                return upn.GetString();
            }

            return null;
        }
        catch (Exception ex)
        {
            // Any failure is logged only at debug level and returns null, because the e-mail is
            // optional and must not fail the exchange.
            _logger.LogDebug(ex, "Failed to fetch user email from {Endpoint}", userInfoEndpoint);
            return null;
        }
    }

    private static (string codeVerifier, string codeChallenge) GeneratePkce()
    {
        // Generate cryptographically secure random bytes
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);

        var codeVerifier = Base64UrlEncode(bytes);
        // This is the S256 method: the challenge is the base64url of the SHA-256 of the ASCII
        // verifier text, not of the raw bytes. 32 random bytes give a 43-character verifier,
        // inside the 43 to 128 range that PKCE allows.
        var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        var codeChallenge = Base64UrlEncode(challengeBytes);

        return (codeVerifier, codeChallenge);
    }

    private static string Base64UrlEncode(byte[] data)
    {
        // This is base64url without padding. 32 bytes encode to 44 characters including one '=',
        // which leaves 43 after the trim.
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private void CleanupExpiredPendingAuths()
    {
        // Entries older than the cutoff are removed, and this matches the "greater than timeout"
        // test used at exchange time.
        var cutoff = DateTime.UtcNow - _options.PendingAuthTimeout;
        // The keys are copied into a list before removal. TryRemove skips any entry that a
        // callback has already taken, so the sweep and ExchangeCodeAsync can run at the same time.
        var expiredKeys = _pendingAuths
            .Where(kv => kv.Value.CreatedAt < cutoff)
            .Select(kv => kv.Key)
            .ToList();

        foreach (var key in expiredKeys)
        {
            if (_pendingAuths.TryRemove(key, out _))
            {
                _logger.LogDebug("Cleaned up expired pending OAuth authorization (state: {State})", key);
            }
        }
    }

    public void Dispose()
    {
        // The timer is stopped here so that its callback stops running; pending entries still in
        // memory are not cleared.
        _cleanupTimer.Dispose();
    }
}
