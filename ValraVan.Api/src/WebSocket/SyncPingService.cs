/*
 * Pings every open sync connection through the shared SyncHandler every 30 seconds for as long as
 * the host runs.
 */
using Microsoft.Extensions.Hosting;

namespace ValraVan.Api.WebSocket;

public class SyncPingService : BackgroundService
{
    private readonly SyncHandler _handler;
    private readonly Microsoft.Extensions.Logging.ILogger<SyncPingService> _logger;

    public SyncPingService(SyncHandler handler, Microsoft.Extensions.Logging.ILogger<SyncPingService> logger)
    {
        _handler = handler;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes before the first ping, so no ping happens in the first 30 seconds.
            // On shutdown the delay throws OperationCanceledException, which ends the loop before
            // the while check runs again.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            if (_handler.ConnectionCount > 0)
            {
                _logger.LogDebug("Pinging {Count} sync connections", _handler.ConnectionCount);
                await _handler.PingAllAsync();
            }
        }
    }
}
