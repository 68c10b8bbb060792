using ValraVan.Application.Abstractions.Actions;
using ValraVan.Workflow.Application;
using ValraVan.Workflow.Application.Definitions;

namespace ValraVan.Api.Services;

/// <summary>
/// The set of plugin names that have actions in the catalog, for the lint's
/// unknown-plugin check. Derived from the catalog itself, so it cannot drift
/// from what is actually installed.
/// </summary>
internal sealed class CatalogInstalledPlugins : IInstalledPlugins
{
    private readonly IActionCatalog _catalog;

    public CatalogInstalledPlugins(IActionCatalog catalog) => _catalog = catalog;

    /// <summary>
    /// Rebuilt from the catalog on every read, so a newly installed plugin shows up without a
    /// restart.
    /// </summary>
    public IReadOnlySet<string> Names =>
        _catalog.ListAll()
            .Select(a => WorkflowDefinitionActionLinter.PluginOf(a.Id))
            .Where(p => p.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
}

/// <summary>
/// Operations over the action catalog that the trigger API needs.
/// </summary>
internal static class CatalogPluginOps
{
    /// <summary>
    /// The action categories a plugin declares, folder-shaped — the same
    /// categories the catalog page clusters its tiles under.
    /// </summary>
    public static IReadOnlyList<string> CategoriesFor(IActionCatalog catalog, string pluginName)
    {
        // Each id is assumed to start with the plugin name and one separator, e.g. a plugin of 5
        // characters has its first 6 characters cut off; the rest is the category, sorted
        // ordinally.
        return
        [
            .. catalog.Query(binding: ActionBinding.PluginOp, source: pluginName)
                .Select(d => d.Id[(pluginName.Length + 1)..])
                .OrderBy(c => c, StringComparer.Ordinal),
        ];
    }
}
