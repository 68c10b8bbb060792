using System.Collections.Concurrent;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Operations;

namespace ValraVan.Plugin.Host.Operations;

/// <summary>
/// In-memory map from an operation key (usually the plugin's effective key) to the plugin
/// instance and the operation categories it serves. Keys compare case-insensitively.
/// </summary>
public sealed class PluginOperationRegistry : IPluginOperationRegistry
{
    private readonly ConcurrentDictionary<string, (IPlugin Plugin, IReadOnlyList<string> Categories)> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public IPlugin? ResolveByKey(string key) =>
        _entries.TryGetValue(key, out var entry) ? entry.Plugin : null;

    /// <inheritdoc/>
    public void Register(string key, IPlugin plugin, IReadOnlyList<string> operationCategories)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(plugin);
        _entries[key] = (plugin, operationCategories ?? []);
    }

    /// <inheritdoc/>
    public void Unregister(string key) => _entries.TryRemove(key, out _);

    /// <inheritdoc/>
    public IReadOnlyList<PluginOperationInfo> ListAll() =>
        _entries.Select(e => new PluginOperationInfo(e.Key, e.Value.Plugin.Name, e.Value.Categories))
            .OrderBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
