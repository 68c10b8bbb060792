/*
 * Disables and re-enables plugins at runtime and reports their combined state. A plugin the host
 * holds but the loader does not is treated as manually registered; disabling unregisters those and
 * unloads loader-managed ones, then persists a DisabledPluginInfo snapshot plus a false state
 * flag. Enabling reads that snapshot back to choose how to restore the plugin, and clears it only
 * on success. ApplyPersistedStateAsync replays saved false flags against the current host.
 * GetAllPluginsWithStateAsync merges live plugins with snapshots so disabled ones stay visible.
 */
using ValraVan.Application.Interfaces;
using ValraVan.Application.Plugins.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

public class PluginAdminService : IPluginAdminService
{
    private readonly IPluginHost _pluginHost;
    private readonly IPluginStateService _stateService;
    /// <summary>
    /// Used only to fetch IPlugin registrations when a manually registered plugin is brought back.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PluginAdminService> _logger;

    public PluginAdminService(
        IPluginHost pluginHost,
        IPluginStateService stateService,
        IServiceProvider serviceProvider,
        ILogger<PluginAdminService> logger)
    {
        _pluginHost = pluginHost;
        _stateService = stateService;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task<bool> DisablePluginAsync(string pluginName, CancellationToken ct = default)
    {
        var plugin = _pluginHost.GetPlugin(pluginName);
        if (plugin == null)
        {
            _logger.LogWarning("Cannot disable plugin {Plugin}: not found", pluginName);
            return false;
        }

        // Loader metadata is read here, before the unload below, so the snapshot can record where
        // the plugin came from; manual plugins have none, so metadata stays null.
        var isManual = !_pluginHost.Loader.HasPlugin(pluginName);
        var loadedMetadata = isManual
            ? null
            : _pluginHost.Loader.GetLoadedPlugins().FirstOrDefault(m =>
                string.Equals(m.Name, pluginName, StringComparison.OrdinalIgnoreCase));

        var info = new DisabledPluginInfo
        {
            Name = plugin.Name,
            Description = plugin.Description,
            Version = plugin.Version,
            Type = plugin.Type.ToString(),
            SourcePath = loadedMetadata?.SourcePath ?? loadedMetadata?.AssemblyPath,
            IsManuallyRegistered = isManual,
            DisabledAt = DateTime.UtcNow
        };

        if (!isManual)
        {
            await _pluginHost.Loader.UnloadPluginAsync(pluginName, ct);
            _logger.LogInformation("Unloaded loader-managed plugin {Plugin}", pluginName);
        }
        else
        {
            _pluginHost.Unregister(pluginName);
            _logger.LogInformation("Unregistered manual plugin {Plugin}", pluginName);
        }

        // The snapshot is what EnablePluginAsync needs to restore the plugin; the false flag alone
        // only drives ApplyPersistedStateAsync.
        await _stateService.SaveDisabledPluginInfoAsync(info, ct);
        await _stateService.SetStateAsync(pluginName, false, ct);

        return true;
    }

    public async Task<bool> EnablePluginAsync(string pluginName, CancellationToken ct = default)
    {
        // A plugin already in the host counts as success, so a repeated call returns true without
        // touching persisted state.
        if (_pluginHost.HasPlugin(pluginName))
        {
            _logger.LogDebug("Plugin {Plugin} is already enabled", pluginName);
            return true;
        }

        var disabled = await _stateService.GetDisabledPluginInfosAsync(ct);
        var info = disabled.FirstOrDefault(i =>
            string.Equals(i.Name, pluginName, StringComparison.OrdinalIgnoreCase));

        if (info == null)
        {
            _logger.LogWarning("Cannot enable plugin {Plugin}: no disabled info found", pluginName);
            return false;
        }

        bool success;
        // Manual plugins are re-registered from DI; otherwise a recorded path lets the loader
        // rediscover it. A loader-managed plugin whose snapshot has neither path nor manual flag
        // cannot be restored.
        if (info.IsManuallyRegistered)
        {
            success = TryReRegisterManualPlugin(pluginName);
        }
        else if (!string.IsNullOrEmpty(info.SourcePath))
        {
            success = await TryReloadFromSourceAsync(info, ct);
        }
        else
        {
            _logger.LogWarning("Cannot enable plugin {Plugin}: no source path and not manually registered", pluginName);
            success = false;
        }

        // On failure the snapshot and false flag stay, so the plugin is still listed as disabled
        // and can be retried.
        if (success)
        {
            await _stateService.RemoveDisabledPluginInfoAsync(pluginName, ct);
            await _stateService.SetStateAsync(pluginName, true, ct);
            _logger.LogInformation("Enabled plugin {Plugin}", pluginName);
        }

        return success;
    }

    public async Task<IReadOnlyList<PluginAdminInfo>> GetAllPluginsWithStateAsync(CancellationToken ct = default)
    {
        var results = new List<PluginAdminInfo>();
        var activePlugins = await _pluginHost.GetPluginsAsync(ct);
        foreach (var p in activePlugins)
        {
            var isManual = !_pluginHost.Loader.HasPlugin(p.Name);
            results.Add(new PluginAdminInfo
            {
                Name = p.Name,
                Description = p.Description,
                Version = p.Version,
                Type = p.Type.ToString(),
                IsEnabled = true,
                IsHealthy = p.IsHealthy,
                SupportedOperations = p.SupportedOperations,
                DefaultScope = p.DefaultScope,
                IsManuallyRegistered = isManual
            });
        }

        var disabled = await _stateService.GetDisabledPluginInfosAsync(ct);
        foreach (var info in disabled)
        {
            // Live entries win: a snapshot named "mailer" next to a loaded "Mailer" yields one
            // enabled row, since names compare case-insensitively.
            if (!results.Any(r => string.Equals(r.Name, info.Name, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(new PluginAdminInfo
                {
                    Name = info.Name,
                    Description = info.Description,
                    Version = info.Version,
                    Type = info.Type,
                    IsEnabled = false,
                    IsHealthy = null,
                    SupportedOperations = null,
                    DefaultScope = Scope.Global,
                    IsManuallyRegistered = info.IsManuallyRegistered
                });
            }
        }

        return results;
    }

    public async Task ApplyPersistedStateAsync(CancellationToken ct = default)
    {
        var states = await _stateService.GetAllStatesAsync(ct);
        // Only entries stored as false are applied; with {A: false, B: true} just A is disabled.
        var toDisable = states.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();
        if (toDisable.Count == 0)
        {
            _logger.LogDebug("No persisted disabled plugins to apply");
            return;
        }

        _logger.LogInformation("Applying persisted state: {Count} plugins to disable", toDisable.Count);
        foreach (var pluginName in toDisable)
        {
            // Names not in the host are skipped. No snapshot is written in this loop, so a later
            // enable depends on the one saved when the plugin was first disabled.
            if (!_pluginHost.HasPlugin(pluginName))
            {
                _logger.LogDebug("Plugin {Plugin} not loaded, skipping disable", pluginName);
                continue;
            }

            var isManual = !_pluginHost.Loader.HasPlugin(pluginName);
            if (!isManual)
            {
                await _pluginHost.Loader.UnloadPluginAsync(pluginName, ct);
            }
            else
            {
                _pluginHost.Unregister(pluginName);
            }

            _logger.LogInformation("Applied persisted disabled state for plugin {Plugin}", pluginName);
        }
    }

    private bool TryReRegisterManualPlugin(string pluginName)
    {
        var instances = _serviceProvider.GetServices<IPlugin>();
        // The first DI registration whose name matches case-insensitively is registered again.
        var instance = instances.FirstOrDefault(p =>
            string.Equals(p.Name, pluginName, StringComparison.OrdinalIgnoreCase));

        if (instance == null)
        {
            _logger.LogWarning("Cannot re-register manual plugin {Plugin}: not found in DI", pluginName);
            return false;
        }

        _pluginHost.Register(instance);
        return true;
    }

    private async Task<bool> TryReloadFromSourceAsync(DisabledPluginInfo info, CancellationToken ct)
    {
        try
        {
            // Loaded as the start's discovery loads it: from the plugin.json nearest its
            // entrypoint, through the hash, signature, approval and config gates, so an edited
            // script is refused. The loaded plugin's operations then go back into the catalog.
            var manifestDir = Path.GetDirectoryName(info.SourcePath!);
            // Walks up from the entrypoint's folder one level at a time until a folder holds
            // plugin.json; for a/b/c/run.py it checks a/b/c, then a/b, then a. If none is found,
            // discovery is skipped and the check below returns false.
            while (manifestDir is not null && !File.Exists(Path.Combine(manifestDir, "plugin.json")))
                manifestDir = Path.GetDirectoryName(manifestDir);
            if (manifestDir is not null)
                await _pluginHost.Loader.DiscoverPluginsAsync(manifestDir, ct);
            // Success is judged by the loader now holding the name, whatever discovery found
            // elsewhere in that folder.
            if (!_pluginHost.Loader.HasPlugin(info.Name)) return false;
            _pluginHost.Loader.NotifyPluginsChanged(PluginLoaderChangeType.Loaded, info.Name);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure during discovery or notification becomes false, leaving the persisted
            // disabled state untouched.
            _logger.LogError(ex, "Failed to reload plugin {Plugin} from {Path}", info.Name, info.SourcePath);
            return false;
        }
    }
}
