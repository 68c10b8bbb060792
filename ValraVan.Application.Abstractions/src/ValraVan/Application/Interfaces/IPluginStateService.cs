/*
 * Tracks each plugin's enabled flag by name through a full name-to-flag map, a single check and a
 * setter. It also keeps separate records that describe disabled plugins, which can be saved,
 * removed by plugin name and listed.
 */
using System.Text.Json;
using ValraVan.Application.Interfaces;

namespace ValraVan.Application.Interfaces;

public interface IPluginStateService
{
    Task<IReadOnlyDictionary<string, bool>> GetAllStatesAsync(CancellationToken ct = default);
    Task<bool> IsEnabledAsync(string pluginName, CancellationToken ct = default);
    Task SetStateAsync(string pluginName, bool enabled, CancellationToken ct = default);
    Task SaveDisabledPluginInfoAsync(DisabledPluginInfo info, CancellationToken ct = default);
    Task RemoveDisabledPluginInfoAsync(string pluginName, CancellationToken ct = default);
    Task<IReadOnlyList<DisabledPluginInfo>> GetDisabledPluginInfosAsync(CancellationToken ct = default);
}
