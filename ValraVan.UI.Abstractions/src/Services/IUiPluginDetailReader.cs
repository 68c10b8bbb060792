/*
 * Reads the detail model for one plugin, identified by its plugin key.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiPluginDetailReader
{
    Task<UiPluginDetail> GetDetailAsync(string pluginKey, CancellationToken ct = default);
}
