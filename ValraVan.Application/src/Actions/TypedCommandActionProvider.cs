using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Application.Actions;

/// <summary>
/// Action descriptors for installed typed commands, gathered from the action providers
/// that installed plugins contribute.
/// </summary>
public sealed class TypedCommandActionProvider : IActionProvider
{
    private readonly IPluginActionSource source;

    public TypedCommandActionProvider(IPluginActionSource source) { this.source = source; }

    public ActionProviderRank Rank => ActionProviderRank.TypedCommand;

    public IReadOnlyList<ActionDescriptor> Provide()
    {
        List<ActionDescriptor> list = new List<ActionDescriptor>();

        // This flattens every plugin provider's descriptors in the order GetProviders returns
        // them. No deduplication happens, so an exception from any provider aborts the whole list.
        list.AddRange(source.GetProviders().SelectMany(p => p.Provide()));
        return list.AsReadOnly();
    }
}
