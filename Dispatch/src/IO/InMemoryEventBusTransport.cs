using Microsoft.Extensions.Logging;

namespace Dispatch.IO;

/// <summary>
/// Event bus that delivers within the process: the Standalone profile's messaging. A message
/// published without a routing key reaches every subscriber of its type.
/// </summary>
public sealed class InMemoryEventBusTransport(ILogger<InMemoryEventBusTransport> logger) : IEventBusTransport, IAsyncDisposable
{
    private readonly InMemoryDelivery _delivery = new(logger);

    /// <inheritdoc />
    public Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default)
        => PublishAsync(message, new PublishOptions(), ct);

    /// <inheritdoc />
    public Task PublishAsync<TMessage>(TMessage message, PublishOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        return _delivery.DeliverAsync(message, options.RoutingKey);
    }

    /// <inheritdoc />
    public Task<ISubscription> SubscribeAsync<TMessage>(
        Func<TMessage, CancellationToken, Task> handler, SubscriptionOptions options, CancellationToken ct = default)
        => Task.FromResult(_delivery.Subscribe(options.QueueName, options.RoutingKey, options.PrefetchCount, handler));

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _delivery.DisposeAsync();
}

/// <summary>
/// Service bus that delivers within the process: each message sent to a queue reaches one receiver, in turn.
/// </summary>
public sealed class InMemoryServiceBusTransport(ILogger<InMemoryServiceBusTransport> logger) : IServiceBusTransport, IAsyncDisposable
{
    private readonly InMemoryDelivery _delivery = new(logger);

    /// <inheritdoc />
    public Task SendAsync<TMessage>(TMessage message, string queueName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        return _delivery.DeliverAsync(message, queueName);
    }

    /// <inheritdoc />
    public Task<ISubscription> ReceiveAsync<TMessage>(
        string queueName, Func<TMessage, CancellationToken, Task> handler, CancellationToken ct = default)
        => Task.FromResult(_delivery.Subscribe(queueName, queueName, 1, handler));

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _delivery.DisposeAsync();
}
