using ValraVan.Plugin.Abstractions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// Admin service for plugin management — enable, disable, query state.
/// </summary>
public interface IPluginAdminService
{
    /// <summary>Disable a plugin.</summary>
    Task<bool> DisablePluginAsync(string pluginName, CancellationToken ct = default);

    /// <summary>Enable a previously disabled plugin.</summary>
    Task<bool> EnablePluginAsync(string pluginName, CancellationToken ct = default);

    /// <summary>Get all loaded plugins with their enabled/disabled state.</summary>
    Task<IReadOnlyList<PluginAdminInfo>> GetAllPluginsWithStateAsync(CancellationToken ct = default);

    /// <summary>Apply persisted state to loaded plugins (e.g., on startup).</summary>
    Task ApplyPersistedStateAsync(CancellationToken ct = default);
}
