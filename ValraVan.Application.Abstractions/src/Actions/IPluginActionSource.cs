/*
 * Hands out the plugin-side action providers as one read-only list.
 */
namespace ValraVan.Application.Abstractions.Actions;

public interface IPluginActionSource
{
    IReadOnlyList<IActionProvider> GetProviders();
}
