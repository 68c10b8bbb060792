/*
 * Name-keyed plugin catalog with metadata listing in sync and async form, lookup, dispatch of a
 * request by plugin name, and runtime add and remove.
 */
namespace ValraVan.Plugin.Abstractions;

public interface IPluginRegistry
{
    IReadOnlyList<PluginMetadata> GetPlugins();
    Task<IReadOnlyList<PluginMetadata>> GetPluginsAsync(CancellationToken cancellationToken = default);
    IPlugin? GetPlugin(string name);
    bool HasPlugin(string name);
    Task<PluginResult> ExecuteAsync(string pluginName, PluginRequest request, CancellationToken cancellationToken = default);
    void Register(IPlugin plugin);
    void Unregister(string name);
}
