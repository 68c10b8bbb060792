namespace Dispatch;

/// <summary>
/// Interface for publishing event messages to all registered event handlers.
/// Events represent domain events that notify subscribers about something that happened,
/// with zero or many handlers possible for a single event type.
/// </summary>
public interface IPublisher
{
    /// <summary>
    /// Publishes an event message to all registered event handlers.
    /// The task completes after all handlers finish execution.
    /// Handler execution approach depends on notification publisher configuration:
    /// - Sequential execution: handlers run one after another in registration order
    /// - Parallel execution: all handlers run concurrently
    /// Any handler failure results in an aggregate exception containing all handler exceptions.
    /// </summary>
    /// <typeparam name="TMessage">The type of event message to publish.</typeparam>
    /// <param name="message">The event message to publish.</param>
    /// <param name="ct">Cancellation token for the publish operation.</param>
    /// <returns>A task that represents the completion of all handlers.</returns>
    Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default)
        where TMessage : class;

    /// <summary>
    /// Enqueues a message for fire-and-forget publishing.
    /// This method returns immediately after enqueuing, without waiting for handler execution.
    /// </summary>
    /// <typeparam name="TMessage">The type of message to publish.</typeparam>
    /// <param name="message">The message to publish asynchronously.</param>
    /// <returns>A ValueTask that represents the enqueue operation.</returns>
    ValueTask Fire<TMessage>(TMessage message)
        where TMessage : class;
}
