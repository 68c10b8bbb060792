using ValraVan.Application.Plugins.Services;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// Joins the plugins registered in DI to the plugin host at start, then reapplies the on/off state
/// kept from earlier runs, so a plugin disabled before a restart stays disabled.
/// </summary>
public sealed class PluginStartup(IServiceProvider services, IPluginAdminService admin, ILogger<PluginStartup> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // ConfigurePluginRegistry's registration stands ahead of the host's IPluginRegistry, so only
        // enumerating every registration reaches it; resolving it registers each DI plugin.
        _ = services.GetServices<IPluginRegistry>().ToList();
        try
        {
            await admin.ApplyPersistedStateAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "The persisted plugin on/off state was not applied; every plugin starts enabled");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
