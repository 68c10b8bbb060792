using Dispatch;
using Dispatch.IO;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Inbox.Contracts;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Api.Services;

/// <summary>
/// Hydrates plugin inbox threads: when a thread head arrives on the bus (an emitted item with an
/// aggregate key and no parent) from a source that has a remote fetcher, the thread is re-read
/// from its source through <see cref="FetchAggregateCommand"/> — as the item's user, in a scope of
/// its own — and the stored snapshot is brought up to date.
/// </summary>
public sealed class PluginInboxConsumerHost(
    IEventBus bus, IServiceScopeFactory scopes, ILogger<PluginInboxConsumerHost> logger) : BackgroundService
{
    public const string QueueName = "plugin-inbox-consumer";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var subscription = await bus.SubscribeAsync<InboxItemEmitted>(
            HandleAsync, new SubscriptionOptions { QueueName = QueueName }, stoppingToken).ConfigureAwait(false);
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Hydrates the thread of <paramref name="emitted"/>; true when its snapshot was updated.</summary>
    public async Task<bool> HandleAsync(InboxItemEmitted emitted, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(emitted.AggregateKey) || emitted.ParentItemId is not null) return false;

        await using var scope = scopes.CreateAsyncScope();
        var fetchers = scope.ServiceProvider.GetServices<IInboxAggregateRemoteFetcher>();
        if (!fetchers.Any(f => string.Equals(f.Source, emitted.Source, StringComparison.OrdinalIgnoreCase))) return false;

        try
        {
            var context = ScopeContext.FromAuthenticated(emitted.UserId, emitted.TenantId);
            var snapshot = await scope.ServiceProvider.GetRequiredService<IRequester>()
                .RequestAsync<FetchAggregateCommand, RemoteSnapshot>(new FetchAggregateCommand(emitted.AggregateKey, context), ct)
                .ConfigureAwait(false);
            if (snapshot is null) return false;

            await scope.ServiceProvider.GetRequiredService<IInboxAggregateStore>()
                .UpdateSnapshotAsync(emitted.TenantId, emitted.AggregateKey, snapshot, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Hydrating inbox thread {AggregateKey} from {Source} failed", emitted.AggregateKey, emitted.Source);
            return false;
        }
    }
}
