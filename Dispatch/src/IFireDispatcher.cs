using Microsoft.Extensions.DependencyInjection;

namespace Dispatch;

/// <summary>
/// Internal interface for dispatching messages that have been enqueued using fire-and-forget publishing.
/// This interface is used by the Mediator's internal fire-and-forget infrastructure and allows the
/// global fire channel to dispatch messages without knowing their specific types at compile time.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Purpose:</strong> The Mediator maintains a global channel for fire-and-forget messages.
/// When messages are published with <c>fireAndForget: true</c>, they're enqueued to this channel
/// with their type information. This interface provides the dispatch mechanism that processes
/// those messages later.
/// </para>
///
/// <para>
/// <strong>Type Erasure:</strong> The interface uses the non-generic <see cref="object"/> type for messages
/// because the global channel stores heterogeneous message types. The implementation uses
/// <see cref="IServiceProvider"/> to resolve the appropriate handler based on the runtime type of the message.
/// </para>
///
/// <para>
/// <strong>Implementation:</strong> This interface is implemented by generated code (or reflection-based
/// code for dynamically added handlers). The generated implementation includes a pre-built dispatch table
/// that maps message types to their handlers, avoiding reflection overhead during message processing.
/// </para>
///
/// <para>
/// <strong>Usage:</strong> This interface is used internally by the Mediator and should not typically
/// be implemented or used directly by application code.
/// </para>
/// </remarks>
public interface IFireDispatcher
{
    /// <summary>
    /// Dispatches a message that was enqueued for fire-and-forget processing to its appropriate handler.
    /// </summary>
    /// <param name="message">
    /// The message object to dispatch. This is typed as <see cref="object"/> because the global channel
    /// stores messages of heterogeneous types. The implementation uses the message's runtime type
    /// to resolve and invoke the correct handler.
    /// </param>
    /// <param name="serviceProvider">
    /// The service provider to use for resolving handlers and their dependencies. This is the same
    /// service provider that was used when the message was originally published, ensuring that scoped
    /// services (like DbContext) are resolved within the correct scope.
    /// </param>
    /// <param name="ct">Cancellation token for the dispatch operation.</param>
    /// <returns>A task that completes when the message has been dispatched and handled.</returns>
    /// <remarks>
    /// <para>
    /// <strong>Implementation Details:</strong> Generated implementations typically use a pattern matching
    /// approach (type switch) to determine the message type and then retrieve all handlers registered for
    /// that type from the <see cref="IServiceProvider"/>. Each handler is then invoked sequentially or in
    /// parallel (depending on the notification publisher strategy) with the message. If a handler fails
    /// with an exception, the error is logged but does not stop other handlers from processing the message.
    /// </para>
    /// <para>
    /// <strong>Service Scope:</strong> The provided <paramref name="serviceProvider"/> should be a scoped
    /// service provider that was created when the message was enqueued. This ensures that scoped services
    /// (such as <c>DbContext</c> instances) are resolved in the correct context and that their
    /// lifecycle is managed appropriately.
    /// </para>
    /// <para>
    /// If the message type is not recognized by the dispatcher (not in the switch statement), the method
    /// silently ignores the message. This prevents exceptions if handlers for certain message types are
    /// removed or if there's a version mismatch between the source generator and the discovered handlers.
    /// </para>
    /// </remarks>
    Task DispatchAsync(object message, IServiceProvider serviceProvider, CancellationToken ct);
}
