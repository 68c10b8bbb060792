/*
 * OAuth connection contract for plugins. StartAuthorizationAsync begins a flow for a provider,
 * plugin, user, tenant and scopes. HandleCallbackAsync completes it from the returned code and
 * state plus a CSRF nonce. GetConnectionAsync and DisconnectAsync read or remove the connection
 * for the same plugin, user and tenant. Email is optional, defaults to empty, and so must come
 * after the cancellation token.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Abstractions.Plugins;

public interface IPluginCredentialService
{
    Task<OAuthStartResult> StartAuthorizationAsync(
        string provider,
        string pluginName,
        string userId,
        string tenantId,
        IReadOnlyList<string> scopes,
        CancellationToken ct,
        string email = "");

    Task<OAuthCallbackResult> HandleCallbackAsync(string code, string state, string csrfNonce, CancellationToken ct);

    Task<OAuthConnectionInfo> GetConnectionAsync(
        string pluginName,
        string userId,
        string tenantId,
        CancellationToken ct,
        string email = "");

    Task<bool> DisconnectAsync(
        string pluginName,
        string userId,
        string tenantId,
        CancellationToken ct,
        string email = "");

    IReadOnlyList<string> GetProviders();
}
