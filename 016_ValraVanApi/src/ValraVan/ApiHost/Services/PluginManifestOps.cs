using ValraVan.Application.Abstractions.Actions;
using ValraVan.Plugin.Host;

namespace ValraVan.Api.Services;

/// <summary>
/// The operations the loaded plugins' manifests declare: one (plugin, operation) pair per entry
/// of each manifest's <c>OperationCategories</c>.
/// </summary>
public sealed class PluginManifestOps(IPluginLoader loader) : IPluginManifestOps
{
    public IEnumerable<(string, string)> All()
    {
        foreach (var plugin in loader.GetLoadedPlugins())
        {
            var operations = loader.GetManifest(plugin.Name)?.OperationCategories;
            if (operations is null) continue;
            foreach (var operation in operations.Where(o => !string.IsNullOrWhiteSpace(o)))
                yield return (plugin.Name, operation);
        }
    }
}
