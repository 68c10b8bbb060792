using Dispatch;
using Dispatch.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Pipeline.Workers;

namespace ValraVan.Workers;

/// <summary>Settings of <see cref="EmbeddingSubscriptionService"/> (<c>Workers:Embedding</c>).</summary>
public sealed class EmbeddingWorkerOptions
{
    /// <summary>Shared queue: instances binding it compete for the commands.</summary>
    public string QueueName { get; set; } = "embedding-worker";
    /// <summary>Routing-key pattern; null takes every key.</summary>
    public string? RoutingKey { get; set; }
    public int PrefetchCount { get; set; } = 1;
}

/// <summary>
/// Takes <see cref="GenerateEmbeddingCommand"/>s off the event bus and sends each through the
/// mediator to its handler, in a scope of its own.
/// </summary>
public sealed class EmbeddingSubscriptionService(
    IEventBus eventBus,
    IServiceScopeFactory scopes,
    IOptions<EmbeddingWorkerOptions> options,
    ILogger<EmbeddingSubscriptionService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var o = options.Value;
        var subscription = await eventBus.SubscribeAsync<GenerateEmbeddingCommand>(
            HandleAsync,
            new SubscriptionOptions { QueueName = o.QueueName, RoutingKey = o.RoutingKey, PrefetchCount = Math.Max(1, o.PrefetchCount) },
            stoppingToken).ConfigureAwait(false);
        logger.LogInformation("Embedding worker subscribed on {Queue} (id: {SubId})", o.QueueName, subscription.SubscriptionId);
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    internal async Task HandleAsync(GenerateEmbeddingCommand command, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ISender>().SendAsync(command, ct).ConfigureAwait(false);
    }
}
