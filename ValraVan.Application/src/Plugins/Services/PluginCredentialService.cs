/*
 * Builds ScopeContext values from a plugin caller's user id, tenant id and optional email, then
 * drives OAuth through the injected flow service and credential resolver. StartAuthorizationAsync
 * returns the authorization URL, state and CSRF nonce. HandleCallbackAsync exchanges the code,
 * rejects a missing pending authorization or a failed exchange, and passes successful tokens to
 * StoreTokensAsync. Tokens are written either through a projector registered for the plugin or as
 * a generic dictionary through the resolver. The resolver's cache is invalidated after every write
 * or delete, so the next lookup reads the stored credential.
 */
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.OAuth;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// OAuth credential service for plugins.
/// Uses Plugin.Abstractions OAuth services:
/// - IPluginOAuthFlowService for generic OAuth flow handling
/// - IPluginOAuthCredentialProjector for each plugin's existing credential storage shape
///
/// Every method receives the plugin caller's scope as primitives (userId,
/// tenantId). The service constructs a ScopeContext internally.
/// </summary>
public sealed class PluginCredentialService : IPluginCredentialService
{
    private readonly IPluginOAuthFlowService _oauthService;
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly ILogger<PluginCredentialService> _logger;
    private readonly IReadOnlyList<IPluginOAuthCredentialProjector> _projectors;

    public PluginCredentialService(
        IPluginOAuthFlowService oauthService,
        IUserCredentialResolver credentialResolver,
        ILogger<PluginCredentialService> logger,
        IEnumerable<IPluginOAuthCredentialProjector>? projectors = null)
    {
        _oauthService = oauthService;
        _credentialResolver = credentialResolver;
        _logger = logger;
        // Projectors are optional and copied once; with none registered, every completed
        // authorization takes the generic write path.
        _projectors = projectors?.ToList() ?? new List<IPluginOAuthCredentialProjector>();
    }

    public async Task<OAuthStartResult> StartAuthorizationAsync(
        string provider,
        string pluginName,
        string userId,
        string tenantId,
        IReadOnlyList<string> scopes,
        CancellationToken ct,
        string email = "")
    {
        var context = new ScopeContext { UserId = userId, TenantId = tenantId, Email = email };
        var result = await _oauthService.StartAuthorizationAsync(
            provider, pluginName, context, scopes, ct).ConfigureAwait(false);

        // State and CsrfNonce go back to the caller so the callback can supply them to
        // HandleCallbackAsync, which forwards both to ExchangeCodeAsync.
        return new OAuthStartResult(result.AuthorizationUrl, result.State, result.CsrfNonce);
    }

    public async Task<OAuthCallbackResult> HandleCallbackAsync(
        string code, string state, string csrfNonce, CancellationToken ct)
    {
        var exchange = await _oauthService.ExchangeCodeAsync(code, state, csrfNonce, ct).ConfigureAwait(false);

        // This is checked before the token result because every later step reads the provider,
        // plugin and user from PendingAuth.
        if (exchange.PendingAuth is null)
        {
            _logger.LogWarning("OAuth callback with unknown state: {State}", state);
            return new OAuthCallbackResult(false, "Invalid or expired authorization request");
        }

        if (!exchange.Token.Success)
        {
            _logger.LogWarning("OAuth token exchange failed for {Provider}: {Error}",
                exchange.PendingAuth.Provider, exchange.Token.Error);
            // The provider's error text is returned when present, otherwise a fixed message;
            // nothing is stored on this path.
            return new OAuthCallbackResult(false, exchange.Token.Error ?? "Token exchange failed");
        }

        // Storage finishes before success is reported, and an exception from the projector or
        // resolver propagates instead of producing a failed result.
        await StoreTokensAsync(exchange.PendingAuth, exchange.Token, ct).ConfigureAwait(false);

        _logger.LogInformation("OAuth flow completed for plugin {Plugin}, provider {Provider}, user {User}",
            exchange.PendingAuth.PluginName, exchange.PendingAuth.Provider, exchange.PendingAuth.UserContext.UserId);

        return new OAuthCallbackResult(true, null);
    }

    public async Task<OAuthConnectionInfo> GetConnectionAsync(
        string pluginName, string userId, string tenantId, CancellationToken ct, string email = "")
    {
        var context = new ScopeContext { UserId = userId, TenantId = tenantId, Email = email };
        // Reports only whether a credential exists for this user, tenant and plugin, not whether
        // it is still valid.
        var exists = await _credentialResolver.ExistsAsync(context, pluginName, ct).ConfigureAwait(false);
        return new OAuthConnectionInfo(pluginName, exists);
    }

    public async Task<bool> DisconnectAsync(
        string pluginName, string userId, string tenantId, CancellationToken ct, string email = "")
    {
        var context = new ScopeContext { UserId = userId, TenantId = tenantId, Email = email };
        // The method returns true whenever DeleteAsync completes, and exceptions from the delete
        // reach the caller before the cache is touched.
        await _credentialResolver.DeleteAsync(context, pluginName, ct).ConfigureAwait(false);
        _credentialResolver.InvalidateCache(context, pluginName);
        return true;
    }

    public IReadOnlyList<string> GetProviders() => _oauthService.SupportedProviders;

    /// <summary>
    /// Route a completed OAuth authorization through the projector registered for
    /// this plugin. If no projector matches the plugin, fall back to a generic,
    /// provider-agnostic write so the credential still lands somewhere readable.
    /// </summary>
    private async Task StoreTokensAsync(
        OAuthPendingAuthorization pendingAuth,
        OAuthTokenResult tokenResult,
        CancellationToken ct)
    {
        // Plugin names match case-insensitively, so a projector named "MyPlugin" serves
        // "myplugin"; when several match, the first in registration order wins.
        var projector = _projectors.FirstOrDefault(p =>
            string.Equals(p.PluginName, pendingAuth.PluginName, StringComparison.OrdinalIgnoreCase));

        if (projector is not null)
        {
            // Nulls are normalized for the projector: a missing access token becomes an empty
            // string and missing scopes an empty array, while refresh token, expiry and email may
            // stay null.
            var completed = new OAuthCompletedAuthorization(
                Provider: pendingAuth.Provider,
                AccessToken: tokenResult.AccessToken ?? string.Empty,
                RefreshToken: tokenResult.RefreshToken,
                ExpiresAt: tokenResult.ExpiresAt,
                Email: tokenResult.Email,
                GrantedScopes: tokenResult.Scopes ?? Array.Empty<string>(),
                ConnectedAt: DateTime.UtcNow);

            await projector.StoreAsync(pendingAuth.UserContext, completed, ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Stored {Provider} connection for plugin {Plugin} through its own projector (granted scopes: {ScopeCount})",
                pendingAuth.Provider, pendingAuth.PluginName, tokenResult.Scopes?.Count ?? 0);

            // Invalidating after the projector write makes cached lookups for this user and plugin
            // pick up the new connection.
            _credentialResolver.InvalidateCache(pendingAuth.UserContext, pendingAuth.PluginName);
            return;
        }

        // No projector for this plugin — write a generic, provider-agnostic blob.
        var genericData = new Dictionary<string, object?>
        {
            ["accessToken"]  = tokenResult.AccessToken,
            ["refreshToken"] = tokenResult.RefreshToken,
            ["expiresAt"]    = tokenResult.ExpiresAt?.ToString("O"),
            ["email"]        = tokenResult.Email,
            ["provider"]     = pendingAuth.Provider,
            ["connectedAt"]  = DateTime.UtcNow.ToString("O"),
            ["scopes"]       = tokenResult.Scopes,
        };

        // Expiry and connection time are stored as round-trip ISO 8601 strings, and a null expiry
        // stays null rather than becoming text.
        await _credentialResolver
            .SetAsync(pendingAuth.UserContext, pendingAuth.PluginName, genericData, ct)
            .ConfigureAwait(false);

        _credentialResolver.InvalidateCache(pendingAuth.UserContext, pendingAuth.PluginName);
    }
}
