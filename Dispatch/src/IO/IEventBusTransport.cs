namespace Dispatch.IO;

/// <summary>
/// The transport behind <see cref="IEventBus"/>: one singleton that both publishes and delivers.
/// </summary>
public interface IEventBusTransport : IEventBus;

/// <summary>
/// Point-to-point command bus: each message sent to a queue reaches one of its receivers.
/// </summary>
public interface IServiceBus
{
    /// <summary>Sends <paramref name="message"/> to the queue <paramref name="queueName"/>.</summary>
    Task SendAsync<TMessage>(TMessage message, string queueName, CancellationToken ct = default);

    /// <summary>Receives the <typeparamref name="TMessage"/> messages sent to <paramref name="queueName"/> until unsubscribed.</summary>
    Task<ISubscription> ReceiveAsync<TMessage>(
        string queueName, Func<TMessage, CancellationToken, Task> handler, CancellationToken ct = default);
}

/// <summary>
/// The transport behind <see cref="IServiceBus"/>.
/// </summary>
public interface IServiceBusTransport : IServiceBus;
