using ValraVan.Inbox.Contracts;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// A plugin that wants to react to ValraVan-wide INBOX events implements
/// this interface AND is registered in DI; the platform's broker delegates
/// to every such instance whose <see cref="RoutingKeys"/> match.
///
/// <para>Idempotency is the consumer's responsibility: delivery is
/// at-least-once, so HandleAsync should be safe to call twice with the
/// same evt.EventId.</para>
/// </summary>
public interface IInboxEventConsumer
{
    /// <summary>
    /// Stable identifier of the consuming plugin (e.g. "core-events",
    /// "core-observability").
    /// </summary>
    string PluginKey { get; }

    /// <summary>
    /// Routing keys this consumer subscribes to.
    /// </summary>
    string[] RoutingKeys { get; }

    /// <summary>
    /// Called by the broker to deliver an event. Implementations
    /// MUST be idempotent: the platform may deliver the same evt.EventId
    /// more than once.
    /// </summary>
    Task HandleAsync(InboxBusEvent evt, CancellationToken ct);
}
