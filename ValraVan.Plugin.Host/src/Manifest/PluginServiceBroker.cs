using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Hands each plugin a <see cref="FilteredServiceProvider"/> over the host container, gated by the
/// capabilities the operator approved for it (the approval record; the loaded manifest when there
/// is no record). Capabilities are cached per plugin until <see cref="InvalidatePlugin"/>.
/// </summary>
public sealed class PluginServiceBroker : IPluginServiceBroker, IDisposable
{
    private readonly IServiceProvider _host;
    private readonly IPluginAuditLog _auditLog;
    private readonly ILogger<PluginServiceBroker>? _logger;
    private readonly ConcurrentDictionary<string, IReadOnlyList<PluginCapability>> _capabilities = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, FilteredServiceProvider> _scopes = new(StringComparer.OrdinalIgnoreCase);

    public PluginServiceBroker(IServiceProvider host, IPluginAuditLog auditLog, ILogger<PluginServiceBroker>? logger = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _auditLog = auditLog ?? throw new ArgumentNullException(nameof(auditLog));
        _logger = logger;
    }

    /// <summary>Loads the plugin's approved capabilities into the cache.</summary>
    public async Task PreloadCapabilitiesAsync(string pluginName, CancellationToken ct = default)
    {
        // Resolved lazily: the approval store and the loader both reach back to this broker.
        var approval = _host.GetService<IPluginApprovalStore>() is { } store
            ? await store.GetApprovalAsync(pluginName, ct).ConfigureAwait(false)
            : null;
        var raw = approval?.Capabilities
                  ?? _host.GetService<IPluginLoader>()?.GetManifest(pluginName)?.Capabilities
                  ?? [];
        _capabilities[pluginName] = ManifestLoader.ParseCapabilities(raw.Where(c => !string.IsNullOrWhiteSpace(c)));
        _logger?.LogDebug("Plugin {Plugin}: {Count} approved capabilities loaded", pluginName, raw.Count);
    }

    /// <summary>Drops the cached capabilities and scope of a plugin (approval revoked or changed).</summary>
    public void InvalidatePlugin(string pluginName)
    {
        _capabilities.TryRemove(pluginName, out _);
        if (_scopes.TryRemove(pluginName, out var scope))
            scope.Dispose();
    }

    /// <inheritdoc/>
    public T GetService<T>(string pluginName) where T : class =>
        CreatePluginScope(pluginName).GetService(typeof(T)) as T
        ?? throw new InvalidOperationException(
            $"Plugin '{pluginName}' may not resolve {typeof(T).Name}: " +
            $"requires capability '{CapabilityServiceMap.DescribeRequiredCapability(typeof(T))}'.");

    /// <inheritdoc/>
    public async Task<T> GetServiceAsync<T>(string pluginName, string tenantId, CancellationToken ct = default) where T : class
    {
        if (!_capabilities.ContainsKey(pluginName))
            await PreloadCapabilitiesAsync(pluginName, ct).ConfigureAwait(false);
        return GetService<T>(pluginName);
    }

    /// <inheritdoc/>
    public bool IsAllowed(string pluginName, Type serviceType) =>
        CapabilityServiceMap.IsServiceAllowed(serviceType, CapabilitiesOf(pluginName));

    /// <inheritdoc/>
    public IServiceProvider CreatePluginScope(string pluginName)
    {
        var scope = new FilteredServiceProvider(_host, pluginName, CapabilitiesOf(pluginName), _auditLog);
        _scopes.AddOrUpdate(pluginName, scope, (_, previous) =>
        {
            previous.Dispose();
            return scope;
        });
        return scope;
    }

    public void Dispose()
    {
        foreach (var scope in _scopes.Values) scope.Dispose();
        _scopes.Clear();
    }

    private IReadOnlyList<PluginCapability> CapabilitiesOf(string pluginName) =>
        _capabilities.TryGetValue(pluginName, out var caps)
            ? caps
            : ManifestLoader.ParseCapabilities(
                (_host.GetService<IPluginLoader>()?.GetManifest(pluginName)?.Capabilities ?? [])
                .Where(c => !string.IsNullOrWhiteSpace(c)));
}
