using System.Threading.Channels;

namespace Dispatch;

/// <summary>
/// Defines a handler for processing send messages in a mediator-style architecture.
/// Send handlers are responsible for executing void operations and operations that don't require
/// a response, such as commands, notifications, or fire-and-forget messages.
/// Multiple send handlers can handle the same message for event broadcasting scenarios.
/// </summary>
/// <typeparam name="TMessage">The type of send message this handler can process.</typeparam>
public interface ISendHandler<in TMessage>
    where TMessage : class
{
    /// <summary>
    /// Handles the specified void message asynchronously.
    /// Multiple handlers can process the same message (notifications).
    /// </summary>
    /// <param name="message">The void message to handle.</param>
    /// <param name="ct">Cancellation token for the handler operation.</param>
    /// <returns>A task that represents the completion of void message handling.</returns>
    Task HandleAsync(TMessage message, CancellationToken ct);
}

/// <summary>
/// Defines a handler for processing request messages in a mediator-style architecture.
/// Request handlers are responsible for executing messages that return a response,
/// such as queries, commands with results, or any message requiring a response.
/// Exactly one handler must handle each request message type.
/// </summary>
/// <typeparam name="TMessage">The type of request message this handler can process.</typeparam>
/// <typeparam name="TResponse">The type of response this handler produces.</typeparam>
public interface IRequestHandler<in TMessage, TResponse>
    where TMessage : class
{
    /// <summary>
    /// Handles the specified request message asynchronously and returns a response.
    /// </summary>
    /// <param name="message">The request message to handle.</param>
    /// <param name="ct">Cancellation token for the handler operation.</param>
    /// <returns>A task that resolves to a response.</returns>
    Task<TResponse> HandleAsync(TMessage message, CancellationToken ct);
}

/// <summary>
/// Defines a handler for processing event messages. Any number of event handlers may
/// subscribe to the same event type.
/// </summary>
/// <typeparam name="TMessage">The type of event message this handler can process.</typeparam>
public interface IEventHandler<in TMessage>
    where TMessage : class
{
    /// <summary>
    /// Handles the specified event message asynchronously.
    /// </summary>
    /// <param name="message">The event message to handle.</param>
    /// <param name="ct">Cancellation token for the handler operation.</param>
    /// <returns>A task that represents the completion of event handling.</returns>
    Task HandleAsync(TMessage message, CancellationToken ct);
}

/// <summary>
/// Defines a handler for processing scatter messages in a mediator-style architecture.
/// Scatter handlers write their responses to a <see cref="ChannelWriter{TResponse}"/> as they
/// are produced, enabling streaming and real-time responses without waiting for all handlers
/// to complete. Multiple scatter handlers can handle the same message type, and all are
/// invoked concurrently when <see cref="IMediator.Scatter{TMessage,TResponse}"/> is called.
/// </summary>
/// <typeparam name="TMessage">The type of scatter message this handler can process.</typeparam>
/// <typeparam name="TResponse">The type of response this handler writes to the channel.</typeparam>
public interface IScatterHandler<in TMessage, TResponse>
    where TMessage : class
{
    /// <summary>
    /// Handles the specified scatter message, writing one or more responses to the provided
    /// channel writer as they are produced.
    /// </summary>
    /// <param name="message">The scatter message to handle.</param>
    /// <param name="writer">The channel writer to write responses to as they are produced.</param>
    /// <param name="ct">Cancellation token for the handler operation.</param>
    /// <returns>A task that represents the completion of scatter message handling.</returns>
    Task HandleAsync(TMessage message, ChannelWriter<TResponse> writer, CancellationToken ct);
}
