/*
 * Lists plugins and turns one on or off by name; each toggle reports its outcome as a bool.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiPluginListService
{
    Task<IReadOnlyList<UiPluginListItem>> GetAllAsync(CancellationToken ct = default);
    Task<bool> EnablePluginAsync(string pluginName, CancellationToken ct = default);
    Task<bool> DisablePluginAsync(string pluginName, CancellationToken ct = default);
}
