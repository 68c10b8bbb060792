/*
 * Loads a plugin page by plugin key and page key, giving back either its data or an error text,
 * and lists connection panels.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiPluginPageService
{
    Task<(UiPluginPageData? Data, string? Error)> LoadPageAsync(string pluginKey, string pageKey, CancellationToken ct = default);

    Task<IReadOnlyList<UiConnectionPanel>> ListConnectionPanelsAsync(CancellationToken ct = default);
}
