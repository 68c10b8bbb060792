using System.Reflection;
using ValraVan.UI.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Services;

/// <summary>
/// Discovers plugin UI assemblies at runtime so the host's router can scan
/// them for <c>@page</c> routes. Assemblies are those in the host's base
/// directory named <c>ValraVan.Plugin.*.UI.dll</c> that declare
/// ``[PluginUiAssembly]``. A non-loadable candidate (stale leftover, mismatched
/// target framework, corrupt image) is skipped with a warning rather than
/// failing the whole catalog.
/// </summary>
public sealed class PluginUiAssemblyCatalog
{
    private readonly Lazy<IReadOnlyList<Assembly>> _assemblies;

    public PluginUiAssemblyCatalog(ILogger<PluginUiAssemblyCatalog> logger)
    {
        // The scan runs on the first read of Assemblies and only once per catalog. The default
        // Lazy mode makes concurrent first reads wait for that one scan. An exception escaping the
        // factory is cached and rethrown on every later read.
        _assemblies = new Lazy<IReadOnlyList<Assembly>>(() =>
        {
            var found = new List<Assembly>();
            // Only the base directory itself is searched, not subfolders. Enumeration order is
            // unsorted, so Assemblies and the first-match lookup follow file system order.
            foreach (var path in Directory.EnumerateFiles(
                         AppContext.BaseDirectory, "ValraVan.Plugin.*.UI.dll"))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(path);
                    var marker = assembly.GetCustomAttribute<PluginUiAssemblyAttribute>();
                    // A file whose name matches but lacks the marker is skipped without a log
                    // entry, though LoadFrom has already loaded it.
                    if (marker is null) continue;

                    found.Add(assembly);
                    logger.LogInformation(
                        "Plugin UI assembly discovered: {Assembly} (plugin {Plugin})",
                        assembly.GetName().Name, marker.PluginKey);
                }
                catch (Exception ex) when (ex is BadImageFormatException or FileLoadException)
                {
                    // Skip non-loadable plugin candidates (stale leftovers,
                    // mismatched target framework, corrupt image) so the rest
                    // of the UI keeps loading.
                    logger.LogWarning(ex, "Skipping non-loadable plugin UI candidate {Path}", path);
                }
            }
            return found;
        });
    }

    public IReadOnlyList<Assembly> Assemblies => _assemblies.Value;

    /// <summary>
    /// The sidebar component registered for <paramref name="pluginKey"/>, or
    /// ``null`` when that plugin's UI assembly ships no sidebar. Resolves the
    /// plugin's ``[PluginSidebarComponent]``-marked component.
    /// </summary>
    public Type? SidebarComponentFor(string pluginKey)
    {
        if (string.IsNullOrEmpty(pluginKey)) return null;
        foreach (var assembly in Assemblies)
        {
            foreach (var type in assembly.GetTypes())
            {
                var marker = type.GetCustomAttribute<PluginSidebarComponentAttribute>();
                // The key match ignores case. If several components claim one key, the first one
                // found wins.
                if (marker is not null
                    && string.Equals(marker.PluginKey, pluginKey, StringComparison.OrdinalIgnoreCase))
                {
                    return type;
                }
            }
        }
        return null;
    }
}
