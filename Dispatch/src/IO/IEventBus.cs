namespace Dispatch.IO;

/// <summary>
/// Topic-routed event bus: publishes events and delivers them to subscription handlers.
/// </summary>
public interface IEventBus
{
    /// <summary>Publishes <paramref name="message"/> with default routing.</summary>
    Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default);

    /// <summary>Publishes <paramref name="message"/> with the given routing options.</summary>
    Task PublishAsync<TMessage>(TMessage message, PublishOptions options, CancellationToken ct = default);

    /// <summary>Delivers each published <typeparamref name="TMessage"/> to <paramref name="handler"/> until unsubscribed.</summary>
    Task<ISubscription> SubscribeAsync<TMessage>(
        Func<TMessage, CancellationToken, Task> handler,
        SubscriptionOptions options,
        CancellationToken ct = default);
}

/// <summary>A live subscription created by <see cref="IEventBus.SubscribeAsync{TMessage}"/>.</summary>
public interface ISubscription
{
    /// <summary>Identifier of this subscription, for logs.</summary>
    string SubscriptionId { get; }

    /// <summary>Stops delivery to the subscription's handler.</summary>
    Task UnsubscribeAsync(CancellationToken ct = default);
}

/// <summary>Where a subscription reads from.</summary>
public sealed class SubscriptionOptions
{
    /// <summary>Name of the (shared, competing-consumer) queue.</summary>
    public string? QueueName { get; set; }

    /// <summary>Routing-key pattern bound to the queue (<c>*</c> one word, <c>#</c> any); null takes every key.</summary>
    public string? RoutingKey { get; set; }

    /// <summary>How many deliveries may be in flight at once.</summary>
    public int PrefetchCount { get; set; } = 1;
}

/// <summary>How a published event is routed.</summary>
public sealed class PublishOptions
{
    /// <summary>Routing key of the event; null uses the transport's default.</summary>
    public string? RoutingKey { get; set; }
}
