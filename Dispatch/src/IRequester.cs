namespace Dispatch;

/// <summary>
/// Interface for sending request messages that require responses and retrieving those responses.
/// Requests follow the request-response pattern with exactly one handler per request type.
/// </summary>
public interface IRequester
{
    /// <summary>
    /// Sends a request message and retrieves the response.
    /// </summary>
    /// <typeparam name="TMessage">The type of request message to send.</typeparam>
    /// <typeparam name="TResponse">The type of response to retrieve. Must be specified explicitly since methods don't infer TResponse from arguments.</typeparam>
    /// <param name="message">The request message to send.</param>
    /// <param name="ct">Cancellation token for the request operation.</param>
    /// <returns>A task that resolves to the typed response from the request handler.</returns>
    Task<TResponse> RequestAsync<TMessage, TResponse>(
        TMessage message,
        CancellationToken ct = default
    )
        where TMessage : class;
}
