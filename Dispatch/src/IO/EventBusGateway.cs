namespace Dispatch.IO;

/// <summary>
/// Publishes a message to the event bus on the topic its discriminator maps to.
/// </summary>
public sealed class EventBusGateway<TMessage>(IEventBus bus, IMessageTypeRegistry registry, ITopicResolver topics)
    : IGateway<TMessage>
{
    /// <inheritdoc />
    public Task RouteAsync(TMessage message, CancellationToken ct)
    {
        var topic = topics.GetTopic(registry.GetDiscriminator<TMessage>());
        return topic is null
            ? bus.PublishAsync(message, ct)
            : bus.PublishAsync(message, new PublishOptions { RoutingKey = topic }, ct);
    }
}
