namespace Dispatch;

/// <summary>
/// Interface for dynamically registering and unregistering message handlers at runtime.
/// Enables testability without requiring DI registration, useful for security enforcement,
/// dynamic authorization, and rate limiting scenarios.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Dual Registration Paths:</strong> Registered handlers (via DI) provide fast path performance,
/// while dynamic handlers (via this interface) provide flexibility for runtime scenarios.
/// Both paths are checked during dispatch, with fast path executing first.
/// </para>
///
/// <para>
/// <strong>Thread Safety:</strong> All operations are thread-safe using lock-free immutable snapshot
/// patterns. Concurrent registration and dispatch operations do not interfere with each other.
/// </para>
/// </remarks>
public interface IDynamicHandlerRegistry
{
    /// <summary>
    /// Registers a send handler (void message) for a specific message type at runtime.
    /// Returns a disposable that unregisters the handler when disposed.
    /// </summary>
    /// <typeparam name="TMessage">The message type to handle.</typeparam>
    /// <param name="handler">The send handler to register. Cannot be null.</param>
    /// <returns>A disposable token that unregisters the handler when disposed.</returns>
    IDisposable RegisterSendHandler<TMessage>(ISendHandler<TMessage> handler)
        where TMessage : class;

    /// <summary>
    /// Registers a request handler for a specific message/response type combination at runtime.
    /// If a request handler is already registered for this combination, it will be replaced.
    /// Returns a disposable that unregisters the handler when disposed.
    /// </summary>
    /// <typeparam name="TMessage">The message type to handle.</typeparam>
    /// <typeparam name="TResponse">The response type produced by the handler.</typeparam>
    /// <param name="handler">The request handler to register. Cannot be null.</param>
    /// <returns>A disposable token that unregisters the handler when disposed.</returns>
    IDisposable RegisterRequestHandler<TMessage, TResponse>(
        IRequestHandler<TMessage, TResponse> handler
    )
        where TMessage : class;
}
