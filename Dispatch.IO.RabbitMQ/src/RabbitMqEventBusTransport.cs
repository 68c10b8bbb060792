using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Event bus over the broker: a message is published to the event (topic) exchange under its
/// routing key; each subscription reads its own queue bound to that exchange by its routing-key
/// pattern. A named subscription's queue is durable and shared by every instance that subscribes
/// under the name (competing consumers); an unnamed one gets a private queue of its own. A failed
/// handler goes through <see cref="RabbitMqRetryTopology"/>.
/// </summary>
public sealed partial class RabbitMqEventBusTransport : IEventBusTransport, IAsyncDisposable
{
    private readonly RabbitMqConnectionManager _connections;
    private readonly IMessageSerializer _serializer;
    private readonly RabbitMqTransportOptions _options;
    private readonly RabbitMqRetryOptions _retry;
    private readonly ILogger<RabbitMqEventBusTransport> _logger;
    private readonly SemaphoreSlim _publishLock = new(1, 1);
    private readonly List<Subscription> _subscriptions = [];
    private IChannel? _publishChannel;

    public RabbitMqEventBusTransport(
        RabbitMqConnectionManager connections,
        IMessageSerializer serializer,
        IOptions<RabbitMqTransportOptions> options,
        IOptions<RabbitMqRetryOptions> retry,
        ILogger<RabbitMqEventBusTransport> logger)
    {
        _connections = connections;
        _serializer = serializer;
        _options = options.Value;
        _retry = retry.Value;
        _retry.Validate();
        _logger = logger;
    }

    /// <inheritdoc />
    public Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default)
        => PublishAsync(message, new PublishOptions(), ct);

    /// <inheritdoc />
    public async Task PublishAsync<TMessage>(TMessage message, PublishOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        var body = _serializer.Serialize(message);
        var properties = new BasicProperties
        {
            Type = typeof(TMessage).FullName,
            ContentType = "application/json",
            DeliveryMode = DeliveryModes.Persistent,
            MessageId = Guid.NewGuid().ToString("N"),
        };

        await _publishLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_publishChannel is not { IsOpen: true })
            {
                _publishChannel = await _connections.CreateChannelAsync(ct).ConfigureAwait(false);
                await DeclareExchangeAsync(_publishChannel, ct).ConfigureAwait(false);
            }

            // Without a routing key the message goes out under its type's name, which every
            // subscription bound without a pattern ("#") receives.
            await _publishChannel.BasicPublishAsync(
                _options.EventExchange, options.RoutingKey ?? typeof(TMessage).Name, mandatory: false,
                properties, body, ct).ConfigureAwait(false);
        }
        finally
        {
            _publishLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<ISubscription> SubscribeAsync<TMessage>(
        Func<TMessage, CancellationToken, Task> handler, SubscriptionOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var channel = await _connections.CreateChannelAsync(ct).ConfigureAwait(false);
        await DeclareExchangeAsync(channel, ct).ConfigureAwait(false);
        await channel.BasicQosAsync(0, (ushort)Math.Clamp(options.PrefetchCount, 1, ushort.MaxValue), false, ct).ConfigureAwait(false);

        // Several message types may share one subscription name (a projection of many event
        // types), so the queue is per name and type; each type's queue then sees all of its
        // messages rather than a share of them.
        string queue;
        var retry = _retry;
        if (options.QueueName is { Length: > 0 } name)
        {
            queue = $"{_options.EventExchange}.{name}.{typeof(TMessage).Name}";
            await channel.QueueDeclareAsync(queue, durable: true, exclusive: false, autoDelete: false,
                RabbitMqRetryTopology.BuildQueueArguments(_retry, _options, queue), cancellationToken: ct).ConfigureAwait(false);
            if (_retry.Policy == RabbitMqRetryPolicy.DlxTtl)
                await RabbitMqRetryTopology.DeclareAsync(channel, queue, _retry, ct).ConfigureAwait(false);
        }
        else
        {
            // A private queue lives as long as this subscription; a failure there is dropped.
            var declared = await channel.QueueDeclareAsync(string.Empty, durable: false, exclusive: true, autoDelete: true,
                cancellationToken: ct).ConfigureAwait(false);
            queue = declared.QueueName;
            retry = new RabbitMqRetryOptions { Policy = RabbitMqRetryPolicy.None };
        }

        await channel.QueueBindAsync(queue, _options.EventExchange, options.RoutingKey ?? "#", cancellationToken: ct).ConfigureAwait(false);

        var subscription = new Subscription(this, channel);
        var consumer = new AsyncEventingBasicConsumer(channel);
        consumer.ReceivedAsync += (_, ea) => DeliverAsync(channel, ea, queue, retry, handler, subscription.Stopping);
        subscription.ConsumerTag = await channel.BasicConsumeAsync(queue, autoAck: false, consumer, ct).ConfigureAwait(false);
        lock (_subscriptions) _subscriptions.Add(subscription);
        return subscription;
    }

    private async Task DeliverAsync<TMessage>(
        IChannel channel, BasicDeliverEventArgs ea, string queue, RabbitMqRetryOptions retry,
        Func<TMessage, CancellationToken, Task> handler, CancellationToken stopping)
    {
        // A queue bound by a pattern also receives other types published under a matching key;
        // those are not this subscription's to handle.
        if (!string.Equals(ea.BasicProperties.Type, typeof(TMessage).FullName, StringComparison.Ordinal))
        {
            await channel.BasicAckAsync(ea.DeliveryTag, multiple: false, CancellationToken.None).ConfigureAwait(false);
            return;
        }

        try
        {
            var message = (TMessage)_serializer.Deserialize(ea.Body.ToArray(), typeof(TMessage));
            // The handler's token cancels when the subscription stops and, with a timeout set,
            // when the handler is abandoned past it.
            using var delivery = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            var work = handler(message, delivery.Token);
            if (retry.MessageHandlerTimeoutSeconds > 0)
            {
                delivery.CancelAfter(TimeSpan.FromSeconds(retry.MessageHandlerTimeoutSeconds));
                await work.WaitAsync(TimeSpan.FromSeconds(retry.MessageHandlerTimeoutSeconds), CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                await work.ConfigureAwait(false);
            }

            await channel.BasicAckAsync(ea.DeliveryTag, multiple: false, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (!stopping.IsCancellationRequested)
        {
            LogHandlerFailed(_logger, ex, typeof(TMessage).Name, queue);
            await RabbitMqRetryTopology.HandleFailureAsync(channel, ea, queue, retry, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private Task DeclareExchangeAsync(IChannel channel, CancellationToken ct)
        => channel.ExchangeDeclareAsync(_options.EventExchange, ExchangeType.Topic, durable: true, autoDelete: false, cancellationToken: ct);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        Subscription[] all;
        lock (_subscriptions) all = [.. _subscriptions];
        foreach (var subscription in all)
            await subscription.UnsubscribeAsync().ConfigureAwait(false);
        if (_publishChannel is not null)
            await _publishChannel.DisposeAsync().ConfigureAwait(false);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "RabbitMQ handler for {MessageType} failed on queue {Queue}")]
    private static partial void LogHandlerFailed(ILogger logger, Exception ex, string messageType, string queue);

    private sealed class Subscription(RabbitMqEventBusTransport owner, IChannel channel) : ISubscription
    {
        private readonly CancellationTokenSource _stopping = new();

        public string SubscriptionId { get; } = Guid.NewGuid().ToString("N");
        public string? ConsumerTag { get; set; }
        public CancellationToken Stopping => _stopping.Token;

        public async Task UnsubscribeAsync(CancellationToken ct = default)
        {
            lock (owner._subscriptions)
            {
                if (!owner._subscriptions.Remove(this)) return;
            }

            await _stopping.CancelAsync().ConfigureAwait(false);
            if (channel.IsOpen && ConsumerTag is not null)
                await channel.BasicCancelAsync(ConsumerTag, noWait: false, ct).ConfigureAwait(false);
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }
}
