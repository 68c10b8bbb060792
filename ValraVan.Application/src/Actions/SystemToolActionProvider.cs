using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Application.Actions;

/// <summary>
/// Exposes system capabilities (tool facade + projection ops) as URI action
/// descriptors so any recorded workflow step can bind to a system capability by
/// reference. Marked non-interactive/non-focusable (there is no user "press" for an
/// arbitrary op) but carrying Intent + Cost so operation consequence is explicit.
/// </summary>
public sealed class SystemToolActionProvider : IActionProvider
{
    /// <summary>
    /// The rank decides how this provider is ordered relative to the plugin and typed-command
    /// providers.
    /// </summary>
    public ActionProviderRank Rank => ActionProviderRank.SystemTool;

    public IReadOnlyList<ActionDescriptor> Provide()
    {
        List<ActionDescriptor> list = new List<ActionDescriptor>();
        // Ids take the form "sys:tool:op", matching the catalog keys. Intent comes from the
        // catalog, so Mutate entries keep their Mutate class even though Destructive is false here.
        list.AddRange(SystemToolCatalog.Entries.Select(e =>
            new ActionDescriptor(
                "sys:" + e.Tool + ":" + e.Op,
                ActionBinding.Dispatch,
                e.Intent,
                Destructive: false,
                CostClass: ActionCostClass.Trivial,
                Title: e.Tool + " · " + e.Op)));

        return list.AsReadOnly();
    }
}
