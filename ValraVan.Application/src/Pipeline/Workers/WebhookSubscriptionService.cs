namespace ValraVan.Application.Pipeline.Workers;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dispatch.IO;
using ValraVan.Webhook.Contracts;

/// <summary>
/// Broad-scope webhook subscriber — the self-hosted counterpart to the
/// SignalR consumer.
///
/// RabbitMQ carries the whole event set in one stream on the same routing
/// key, so this subscriber takes every webhook event and hands it to the
/// shared router.
///
/// Caller-completes: each event is acknowledged only after the full routing
/// pass (store + drain) settles. A failure faults the handler and the broker
/// redelivers.
/// </summary>
public sealed class WebhookSubscriptionService : BackgroundService
{
    private readonly IEventBus _eventBus;
    private readonly WebhookEventRouter _router;
    private readonly ILogger<WebhookSubscriptionService> _logger;

    public WebhookSubscriptionService(
        IEventBus eventBus,
        WebhookEventRouter router,
        ILogger<WebhookSubscriptionService> logger)
    {
        _eventBus = eventBus;
        _router = router;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Delivery here is over RabbitMQ through the event bus; the router and its acknowledgement
        // rules are shared with the SignalR path.
        _logger.LogInformation("Webhook subscription starting (Dispatch.IO RabbitMQ)");

        // Small delay to let the bus connection settle
        await Task.Delay(5000, stoppingToken).ConfigureAwait(false);

        // The queue name is fixed, so every instance binding it shares one queue and the broker
        // spreads events among them rather than copying them.
        var subscription = await _eventBus.SubscribeAsync<WebhookEvent>(
            ProcessEventAsync,
            new SubscriptionOptions
            {
                QueueName = "webhook-event",
                RoutingKey = "webhook.events"
            },
            stoppingToken).ConfigureAwait(false);

        _logger.LogInformation("Subscribed to WebhookEvent (id: {SubId})", subscription.SubscriptionId);

        try
        {
            // Keep alive until cancellation.
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected shutdown
        }
        finally
        {
            // CancellationToken.None because stoppingToken is already cancelled here, and passing
            // it would abort the unsubscribe.
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("Webhook subscription stopped");
        }
    }

    /// <summary>
    /// Handle a received webhook event — one full routing pass.
    ///
    /// The handler's token is the per-message delivery token: it cancels when
    /// the handler is abandoned past its timeout, and when the consumer stops.
    ///
    /// Caller-completes: processing — inbox write, the heartbeat dispatch,
    /// dedup marking — runs in full before this returns, and the delivery acks
    /// only then. If this faults, the delivery errors and the broker redelivers.
    /// </summary>
    /// <param name="evt">The received event.</param>
    /// <param name="handlerCt">The per-message delivery token — cancels if the handler is abandoned past its timeout, or the consumer is stopping.</param>
    internal Task ProcessEventAsync(WebhookEvent evt, CancellationToken handlerCt)
        => _router.RouteAsync(evt, handlerCt);
}
