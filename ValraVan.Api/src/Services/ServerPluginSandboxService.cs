/*
 * Builds the UI's sandbox-status table from the plugin health report and forwards per-plugin
 * rate-limit overrides to an optional override store. GetAllAsync turns the current identity into
 * a scope, asks the health service once with no plugin name, and projects each returned plugin
 * into one row. Rows for plugins without capability data are filled with false, zero or empty
 * values. Setting a rate limit needs the override store; when none was supplied the call throws
 * instead of doing nothing.
 */
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side implementation of <see cref="IUiPluginSandboxService"/>.
/// Reads available sandbox resource plugins via <see cref="IPluginHealthService"/>.
/// </summary>
public sealed class ServerPluginSandboxService : IUiPluginSandboxService
{
    /// <summary>
    /// Source of per-plugin health, including the sandbox capability and activity data projected
    /// into rows.
    /// </summary>
    private readonly IPluginHealthService _health;
    private readonly IIdentityContext _identity;
    /// <summary>
    /// Null when the host did not supply an override store; reads still work, but SetRateLimitAsync
    /// then always throws.
    /// </summary>
    private readonly ValraVan.Plugin.Host.Sandbox.IPluginRateLimitOverrideStore? _rateLimitOverrides;

    /// <summary>
    /// The override store parameter defaults to null, so this service can be built in hosts that
    /// have none.
    /// </summary>
    public ServerPluginSandboxService(
        IPluginHealthService health,
        IIdentityContext identity,
        ValraVan.Plugin.Host.Sandbox.IPluginRateLimitOverrideStore? rateLimitOverrides = null)
    {
        _health = health;
        _identity = identity;
        _rateLimitOverrides = rateLimitOverrides;
    }

    /// <summary>
    /// The perMinute value, including null, is passed to the store unchanged; its meaning is up to
    /// the store.
    /// </summary>
    public Task SetRateLimitAsync(string pluginKey, int? perMinute, CancellationToken ct = default)
    {
        // A null, empty or whitespace key throws before the store is checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginKey);
        if (_rateLimitOverrides is null)
        {
            throw new InvalidOperationException(
                "Rate-limit override store is not registered. This host has no IConfigurationStore — overrides cannot be persisted.");
        }
        return _rateLimitOverrides.SetAsync(pluginKey, perMinute, ct);
    }

    public async Task<IReadOnlyList<UiPluginSandboxRow>> GetAllAsync(
        CancellationToken ct = default)
    {
        // When the caller has no sign-in context fall back to an
        // unauthenticated ScopeContext built from whatever is available.
        ScopeContext scope = string.IsNullOrEmpty(_identity.UserId) ||
                              string.IsNullOrEmpty(_identity.TenantId)
            ? new ScopeContext { TenantId = _identity.TenantId ?? string.Empty, UserId = _identity.UserId ?? string.Empty }
            : ScopeContext.FromAuthenticated(
                userId: _identity.UserId,
                tenantId: _identity.TenantId,
                email: _identity.Email);

        // A single health query is made with no plugin name set; its result decides the rows.
        PluginHealthResponse response = await _health.GetAsync(scope, pluginName: null, ct);

        // One row is produced per plugin in the health response, in the same order.
        return [.. response.Plugins.Select(Project)];
    }

    /// <summary>
    /// Plugins without sandbox capabilities still get a row, with zero counts, no forbidden calls
    /// and IsSandboxed false.
    /// </summary>
    private static UiPluginSandboxRow Project(PluginHealth p) => new(
        Name: p.Name,
        DisplayName: p.DisplayName,
        Version: p.Version,
        IsSandboxed: p.Capabilities is not null,
        ConfigNamespace: p.Capabilities?.ConfigNamespace,
        HasUserCredentialResolver: p.Capabilities?.HasUserCredentialResolver ?? false,
        HasConfigurationStore: p.Capabilities?.HasConfigurationStore ?? false,
        ForbiddenTypes: p.Capabilities?.ForbiddenTypes ?? [],
        RecentCallCount: p.Capabilities?.Activity?.RecentCallCount ?? 0,
        RecentFailureCount: p.Capabilities?.Activity?.RecentFailureCount ?? 0,
        LastCallAtUtc: p.Capabilities?.Activity?.LastCallAtUtc,
        RateLimitPerMinute: p.Capabilities?.RateLimitPerMinute ?? 0,
        RateLimitWindowUsed: p.Capabilities?.RateLimitWindowUsed ?? 0,
        TrustLevel: p.TrustLevel);
}
