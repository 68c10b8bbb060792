using Dispatch.IO;
using ValraVan.Inbox.Contracts;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// The broker side of <see cref="IInboxEventConsumer"/>: every registered consumer gets the inbox
/// events (<see cref="InboxItemEmitted"/>, <see cref="InboxItemStatusChanged"/>) whose routing keys
/// match its <see cref="IInboxEventConsumer.RoutingKeys"/>, on a queue of its own
/// (<c>inbox-consumer-{PluginKey}</c>) so each consumer sees every event once.
/// </summary>
public sealed class InboxEventConsumerHost(
    IEventBus bus, IEnumerable<IInboxEventConsumer> consumers, ILogger<InboxEventConsumerHost> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var subscriptions = new List<ISubscription>();
        try
        {
            foreach (var consumer in consumers)
            {
                foreach (var key in consumer.RoutingKeys)
                {
                    var options = new SubscriptionOptions { QueueName = "inbox-consumer-" + consumer.PluginKey, RoutingKey = key };
                    subscriptions.Add(await bus.SubscribeAsync<InboxItemEmitted>(
                        (e, ct) => consumer.HandleAsync(new InboxBusEvent.Emitted(e), ct), options, stoppingToken).ConfigureAwait(false));
                    subscriptions.Add(await bus.SubscribeAsync<InboxItemStatusChanged>(
                        (e, ct) => consumer.HandleAsync(new InboxBusEvent.StatusChanged(e), ct), options, stoppingToken).ConfigureAwait(false));
                }

                logger.LogInformation("Inbox event consumer {PluginKey} subscribed on {RoutingKeys}",
                    consumer.PluginKey, string.Join(", ", consumer.RoutingKeys));
            }

            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            foreach (var subscription in subscriptions)
                await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
