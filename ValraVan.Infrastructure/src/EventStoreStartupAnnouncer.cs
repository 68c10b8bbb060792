using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure;

/// <summary>
/// Logs the resolved <see cref="IEventStore"/> implementation at host startup — the visibility point
/// for which truth tier the assembled host bound. Resolving the store at boot surfaces a missing
/// binding at startup rather than on first use.
/// </summary>
public sealed class EventStoreStartupAnnouncer : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<EventStoreStartupAnnouncer> _logger;

    public EventStoreStartupAnnouncer(IServiceProvider services, ILogger<EventStoreStartupAnnouncer> logger)
    {
        _services = services;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A scope is needed because the store may be registered scoped; resolving it from the root
        // provider would fail scope validation. Disposing the scope disposes the resolved store.
        using var scope = _services.CreateScope();

        // Throws if no IEventStore is bound, which aborts host startup here instead of on first
        // use.
        var store = scope.ServiceProvider.GetRequiredService<IEventStore>();

        _logger.LogInformation("Event store (truth tier): {Implementation}", store.GetType().Name);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
