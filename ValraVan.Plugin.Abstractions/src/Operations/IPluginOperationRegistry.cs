/*
 * Registry mapping keys to plugins and operation categories; key lookup may return null.
 */
namespace ValraVan.Plugin.Abstractions.Operations;

public interface IPluginOperationRegistry
{
    IPlugin? ResolveByKey(string key);
    void Register(string key, IPlugin plugin, IReadOnlyList<string> operationCategories);
    void Unregister(string key);
    IReadOnlyList<PluginOperationInfo> ListAll();
}
