using ValraVan.Application.Abstractions.Actions;
using ValraVan.Plugin.Host;

namespace ValraVan.Api.Services;

/// <summary>
/// The operations the manifests of the plugins the host runs (loaded or registered) declare: one
/// (plugin, operation) pair per entry of each manifest's <c>OperationCategories</c>.
/// </summary>
public sealed class PluginManifestOps(IPluginHost host) : IPluginManifestOps
{
    public IEnumerable<(string, string)> All()
    {
        foreach (var plugin in host.GetPlugins())
        {
            var operations = host.Loader.GetManifest(plugin.Name)?.OperationCategories;
            if (operations is null) continue;
            foreach (var operation in operations.Where(o => !string.IsNullOrWhiteSpace(o)))
                yield return (plugin.Name, operation);
        }
    }
}
