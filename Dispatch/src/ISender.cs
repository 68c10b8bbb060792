namespace Dispatch;

/// <summary>
/// Interface for sending notification messages that do not require a response.
/// Notifications represent fire-and-forget operations where the sender doesn't need
/// to receive results from the notification handling process.
/// </summary>
public interface ISender
{
    /// <summary>
    /// Sends a notification message without requiring a response.
    /// The task completes when the notification has been processed.
    /// Multiple handlers may process the same notification if registered.
    /// </summary>
    /// <typeparam name="TMessage">The type of notification message to send.</typeparam>
    /// <param name="message">The notification message to send.</param>
    /// <param name="ct">Cancellation token for the notification operation.</param>
    /// <returns>A task that represents the completion of all notification handlers.</returns>
    Task SendAsync<TMessage>(TMessage message, CancellationToken ct = default)
        where TMessage : class;
}
