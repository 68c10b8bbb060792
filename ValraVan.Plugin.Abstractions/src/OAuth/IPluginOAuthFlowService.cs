/*
 * Runs OAuth authorization for plugins in the usual order: start authorization for a provider,
 * plugin and user scope, then exchange the returned code together with its state and CSRF nonce,
 * and later refresh tokens per provider, optionally per tenant.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Abstractions.OAuth;

public interface IPluginOAuthFlowService
{
    IReadOnlyList<string> SupportedProviders { get; }

    Task<OAuthAuthorizationResult> StartAuthorizationAsync(
        string provider,
        string pluginName,
        ScopeContext userContext,
        IReadOnlyList<string>? scopes = null,
        CancellationToken ct = default);

    Task<OAuthExchangeResult> ExchangeCodeAsync(
        string code,
        string state,
        string csrfNonce,
        CancellationToken ct = default);

    Task<OAuthTokenResult> RefreshTokenAsync(
        string provider,
        string refreshToken,
        string? tenantId = null,
        CancellationToken ct = default);
}
