using ValraVan.Application.Abstractions.Actions;
using ValraVan.Plugin.Host;

namespace ValraVan.Api.Services;

/// <summary>
/// Keeps the action catalog in step with the loaded plugins: rebuilds it once on host start and
/// again whenever the plugin loader reports a load, unload or reload.
/// </summary>
public sealed class ActionCatalogRefresher : IHostedService
{
    private readonly IActionCatalog _catalog;
    private readonly IPluginLoader? _loader;
    private readonly ILogger<ActionCatalogRefresher> _logger;

    public ActionCatalogRefresher(IActionCatalog catalog, ILogger<ActionCatalogRefresher> logger, IPluginLoader? loader = null)
    {
        _catalog = catalog;
        _loader = loader;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_loader is not null) _loader.PluginsChanged += OnPluginsChanged;
        Rebuild("host start");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_loader is not null) _loader.PluginsChanged -= OnPluginsChanged;
        return Task.CompletedTask;
    }

    private void OnPluginsChanged(object? sender, PluginLoaderChangedEventArgs e)
        => Rebuild($"{e.ChangeType} {e.PluginName}");

    private void Rebuild(string reason)
    {
        try
        {
            _catalog.Rebuild();
            _logger.LogDebug("Action catalog rebuilt ({Reason})", reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Action catalog rebuild failed ({Reason}); the previous catalog stays", reason);
        }
    }
}
