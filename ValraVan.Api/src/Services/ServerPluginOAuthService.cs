using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiPluginOAuthService"/>. Delegates to the Plugin.Abstractions
/// <see cref="IPluginOAuthFlowService"/> host service and projects the result into the
/// UI-portable UiOAuthAuthorizationResult type (the two results have the same shape but
/// each side only carries one contract).
/// </summary>
public sealed class ServerPluginOAuthService : IUiPluginOAuthService
{
    private readonly IPluginOAuthFlowService _inner;

    public ServerPluginOAuthService(IPluginOAuthFlowService inner)
    {
        _inner = inner;
    }

    public async Task<UiOAuthAuthorizationResult> StartAuthorizationAsync(
        string provider,
        string pluginName,
        UiScopeContext scope,
        IReadOnlyList<string>? scopes = null,
        CancellationToken ct = default)
    {
        // Only user, tenant and project ids are copied; email and any other scope fields stay at
        // their defaults for the flow.
        var inner = new Plugin.Abstractions.ScopeContext
        {
            UserId = scope.UserId,
            TenantId = scope.TenantId,
            ProjectId = scope.ProjectId,
        };
        // Requested scopes pass through untouched; null leaves the choice of scopes to the flow
        // service.
        var result = await _inner.StartAuthorizationAsync(provider, pluginName, inner, scopes, ct);
        // Only the URL and state are carried back; the caller must keep State to match the
        // provider's callback.
        return new UiOAuthAuthorizationResult { AuthorizationUrl = result.AuthorizationUrl, State = result.State };
    }
}
