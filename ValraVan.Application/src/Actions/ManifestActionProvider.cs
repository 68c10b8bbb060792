using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Application.Actions;

/// <summary>
/// Exposes installed plugin manifests as action descriptors
/// (<c>&lt;kind&gt;:&lt;id&gt;</c>) so any recorded workflow step binds to an
/// installed extension by reference.
/// </summary>
public sealed class ManifestActionProvider : IActionProvider
{
    private readonly IPluginManifestOps ops;

    public ManifestActionProvider(IPluginManifestOps ops) { this.ops = ops; }

    public ActionProviderRank Rank => ActionProviderRank.Manifest;

    public IReadOnlyList<ActionDescriptor> Provide()
    {
        List<ActionDescriptor> list = new List<ActionDescriptor>();

        // Each installed operation becomes one descriptor with id "kind:id". Two operations
        // sharing kind and id would produce duplicate ids. They are all marked
        // non-destructive and trivial in cost, whatever the operation actually does.
        list.AddRange(ops.All().Select(o =>
            new ActionDescriptor(
                o.Item1 + ":" + o.Item2,
                ActionBinding.PluginOp,
                ActionIntent.Mutate,
                Destructive: false,
                CostClass: ActionCostClass.Trivial,
                Title: o.Item1 + " · " + o.Item2)));
        // Convert to ReadOnlyList
        return list.AsReadOnly();
    }
}
