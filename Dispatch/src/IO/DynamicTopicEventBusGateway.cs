using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dispatch.IO;

/// <summary>The routing-key function a <see cref="DynamicTopicEventBusGateway{TMessage}"/> applies.</summary>
public sealed class DynamicTopicGatewayOptions<TMessage>
{
    /// <summary>Builds the bus routing key (topic) from the message; null publishes on the default topic.</summary>
    public Func<TMessage, string>? RoutingKey { get; set; }
}

/// <summary>
/// Publishes a message to the event bus under a topic computed from the message itself.
/// </summary>
public sealed class DynamicTopicEventBusGateway<TMessage>(IEventBus bus, IOptions<DynamicTopicGatewayOptions<TMessage>> options)
    : IGateway<TMessage>
{
    /// <inheritdoc />
    public Task RouteAsync(TMessage message, CancellationToken ct)
    {
        var key = options.Value.RoutingKey?.Invoke(message);
        return key is null
            ? bus.PublishAsync(message, ct)
            : bus.PublishAsync(message, new PublishOptions { RoutingKey = key }, ct);
    }
}

/// <summary>Registration of dynamic-topic routing keys.</summary>
public static class DynamicTopicGatewayServiceCollectionExtensions
{
    /// <summary>Sets the routing-key function the dynamic topic gateway uses for <typeparamref name="TMessage"/>.</summary>
    public static IServiceCollection ConfigureDynamicTopicGateway<TMessage>(
        this IServiceCollection services, Func<TMessage, string> routingKey)
        => services.Configure<DynamicTopicGatewayOptions<TMessage>>(o => o.RoutingKey = routingKey);
}
