namespace Dispatch;

/// <summary>
/// Registry for managing handler subscriptions. Provides thread-safe
/// registration and retrieval of handlers.
/// </summary>
public interface ISubscriptionRegistry
{
    /// <summary>
    /// Subscribes an event handler for a specific message type.
    /// Returns a disposable that unsubscribes when disposed.
    /// </summary>
    /// <typeparam name="TMessage">The message type to handle.</typeparam>
    /// <param name="handler">The event handler to subscribe.</param>
    /// <returns>A disposable that removes the subscription when disposed.</returns>
    /// <exception cref="InvalidOperationException">Thrown if adding the handler would exceed cardinality limit.</exception>
    IDisposable Subscribe<TMessage>(IEventHandler<TMessage> handler)
        where TMessage : class;

    /// <summary>
    /// Returns all handlers registered for the specified message type in registration order.
    /// </summary>
    /// <typeparam name="TMessage">The message type to retrieve handlers for.</typeparam>
    /// <returns>A list of event handler instances (empty if no handlers registered).</returns>
    IReadOnlyList<IEventHandler<TMessage>> GetSubscribers<TMessage>()
        where TMessage : class;
}
