namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Gateway that intercepts messages and stores them in the outbox for later delivery.
/// This enables true fire-and-forget from the handler's perspective -- the handler's
/// routing call returns once the entry is saved, and the outbox dispatcher handles delivery.
/// </summary>
/// <typeparam name="TMessage">The message type to intercept.</typeparam>
public sealed class OutboxGateway<TMessage> : IGateway<TMessage> where TMessage : class
{
    private readonly IOutboxStore _store;
    private readonly IMessageSerializer _serializer;
    private readonly IMessageTypeRegistry _typeRegistry;
    private readonly OutboxDispatcherOptions _options;

    /// <summary>
    /// Creates a new outbox gateway.
    /// </summary>
    public OutboxGateway(
        IOutboxStore store,
        IMessageSerializer serializer,
        IMessageTypeRegistry typeRegistry,
        OutboxDispatcherOptions? options = null)
    {
        _store = store;
        _serializer = serializer;
        _typeRegistry = typeRegistry;
        _options = options ?? new OutboxDispatcherOptions();
    }

    /// <inheritdoc />
    public async Task RouteAsync(TMessage message, CancellationToken ct)
    {
        // The discriminator is what gets stored as MessageType and is also the key for the
        // per-type retry policy below.
        var discriminator = _typeRegistry.GetDiscriminator<TMessage>();
        var payload = _serializer.Serialize(message);

        var entry = new OutboxEntry
        {
            Id = Guid.NewGuid(),
            MessageType = discriminator,
            Destinations = [],
            Payload = payload,
            CreatedAt = DateTimeOffset.UtcNow,
            MaxRetries = _options.RetryPolicyFor(discriminator).MaxRetries,
            MaxAge = _options.RetryPolicyFor(discriminator).MaxAge,
            OrderingKey = (message as IHasOrderingKey)?.OrderingKey,
            Sequence = (message as IHasOrderingKey)?.Sequence ?? 0
        };

        // The call finishes once the entry is saved; a failure here surfaces to the handler, while
        // later delivery failures do not.
        await _store.SaveAsync(entry, ct).ConfigureAwait(false);
    }
}
