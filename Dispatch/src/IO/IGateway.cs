namespace Dispatch.IO;

/// <summary>
/// A delivery route for one message type: an outbox, a bus, a socket or a relay.
/// </summary>
/// <typeparam name="TMessage">The message type the gateway carries.</typeparam>
public interface IGateway<TMessage>
{
    /// <summary>Delivers <paramref name="message"/>; throws when the delivery did not happen.</summary>
    Task RouteAsync(TMessage message, CancellationToken ct);
}
