namespace Dispatch;

/// <summary>
/// Represents a delegate that invokes the next step in the pipeline.
/// </summary>
/// <returns>A task that represents the completion of the next step.</returns>
public delegate Task PipelineDelegate();

/// <summary>
/// Defines a pipeline behavior for handling requests with responses in a mediator-style architecture.
/// Pipeline behaviors form a chain of responsibility that processes messages before and after
/// they reach the final handler. Common use cases include logging, validation, caching, and authorization.
/// </summary>
/// <typeparam name="TMessage">The type of request message being processed.</typeparam>
/// <typeparam name="TResponse">The type of response returned by the request.</typeparam>
/// <remarks>
/// Behaviors are executed in the order they were registered. Each behavior can choose to:
/// - Continue to the next step by calling the <paramref name="next"/> delegate
/// - Short-circuit the pipeline by returning early (e.g., for validation failures)
/// - Modify the response by capturing it from the <paramref name="next"/> delegate
/// - Add side effects like logging, metrics, or caching around the next delegate invocation
/// </remarks>
public interface IPipelineBehavior<TMessage, TResponse>
    where TMessage : class
{
    /// <summary>
    /// Handles the pipeline step for a request message.
    /// </summary>
    /// <param name="message">The request message being processed.</param>
    /// <param name="next">The delegate to invoke the next step in the pipeline.</param>
    /// <param name="ct">Cancellation token for the pipeline operation.</param>
    /// <returns>A task that resolves to the response from the pipeline.</returns>
    Task<TResponse> HandleAsync(
        TMessage message,
        PipelineDelegate<TResponse> next,
        CancellationToken ct
    );
}

/// <summary>
/// Represents a delegate that invokes the next step in a response pipeline.
/// </summary>
/// <typeparam name="TResponse">The type of response returned by the pipeline.</typeparam>
/// <returns>A task that resolves to the response from the next step.</returns>
public delegate Task<TResponse> PipelineDelegate<TResponse>();

/// <summary>
/// Defines a pipeline behavior for handling request messages in a mediator-style architecture.
/// Pipeline behaviors form a chain of responsibility that processes messages before and after
/// they reach the final handler. Common use cases include validation, logging, caching, and authorization.
/// </summary>
/// <typeparam name="TMessage">The type of request message being processed.</typeparam>
/// <remarks>
/// Behaviors are executed in the order they were registered. Each behavior can choose to:
/// - Continue to the next step by calling the <paramref name="next"/> delegate
/// - Short-circuit the pipeline by returning early (e.g., for validation failures)
/// - Add side effects like logging or metrics around the next delegate invocation
/// </remarks>
public interface IPipelineBehavior<TMessage>
    where TMessage : class
{
    /// <summary>
    /// Handles the pipeline step for a void request message.
    /// </summary>
    /// <param name="message">The request message being processed.</param>
    /// <param name="next">The delegate to invoke the next step in the pipeline.</param>
    /// <param name="ct">Cancellation token for the pipeline operation.</param>
    /// <returns>A task that represents the completion of the pipeline step.</returns>
    Task HandleAsync(TMessage message, PipelineDelegate next, CancellationToken ct);
}
