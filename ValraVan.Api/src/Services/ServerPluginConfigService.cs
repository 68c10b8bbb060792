using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Resolves the effective value of a plugin's declared config key for the
/// authenticated user through <see cref="IPluginConfigurationService"/>.
/// Returns null when unauthenticated or unset so the UI
/// falls back to its manual-entry path.
/// </summary>
public sealed class ServerPluginConfigService : IUiPluginConfigService
{
    private readonly IPluginConfigurationService _config;
    private readonly IIdentityContext _identity;

    public ServerPluginConfigService(IPluginConfigurationService config, IIdentityContext identity)
    {
        _config = config;
        _identity = identity;
    }

    public async Task<string?> GetEffectiveValueAsync(
        string pluginKey, string configKey, CancellationToken cancellationToken = default)
    {
        var tenant = _identity.TenantId;
        var user = _identity.UserId;
        // A missing tenant or user returns null without calling the configuration service, so the
        // UI uses manual entry.
        if (string.IsNullOrEmpty(tenant) || string.IsNullOrEmpty(user)) return null;
        try
        {
            // Roles are passed as null and the channel is REST API. The configuration service sees
            // this as an authenticated REST caller with no role claims.
            var scope = ScopeContext.FromAuthenticated(
                userId: user, tenantId: tenant, email: _identity.Email,
                roles: null, callerChannel: CallerChannel.RestApi);
            return await _config.GetAsync(pluginKey, configKey, scope);
        }
        catch
        {
            return null; // unset/unauthorised keys degrade to manual entry
        }
    }
}
