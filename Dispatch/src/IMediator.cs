using System.Threading.Channels;

namespace Dispatch;

/// <summary>
/// Composite interface that provides the full mediator API for sending messages, making requests,
/// publishing events, and firing fire-and-forget messages. This interface combines
/// <see cref="ISender"/>, <see cref="IRequester"/>, and <see cref="IPublisher"/> to provide
/// a unified API for all messaging patterns.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Recommended Usage:</strong> Inject this interface into your services to access all
/// messaging capabilities. This follows the principle of dependency injection and makes your
/// services easily testable by allowing the mediator to be mocked.
/// </para>
///
/// <para>
/// <strong>Interface Segregation:</strong> While this interface provides the complete API,
/// you can inject individual interfaces (<see cref="ISender"/>, <see cref="IRequester"/>,
/// or <see cref="IPublisher"/>) if your code only needs a subset of functionality.
/// This adheres to the Interface Segregation Principle and can make dependencies more explicit.
/// </para>
///
/// <para>
/// <strong>Example - Using IMediator:</strong>
/// <code>
/// public class OrderService
/// {
///     private readonly IMediator _mediator;
///
///     public OrderService(IMediator mediator)
///     {
///         _mediator = mediator;
///     }
///
///     public async Task ProcessOrder(Order order)
///     {
///         await _mediator.SendAsync(new CreateOrder(order.Id));
///         var status = await _mediator.RequestAsync&lt;GetOrderStatus, OrderStatus&gt;(new(order.Id));
///         await _mediator.PublishAsync(new OrderProcessed(order.Id));
///     }
/// }
/// </code>
/// </para>
///
/// <para>
/// <strong>Example - Using Individual Interfaces:</strong>
/// <code>
/// public class NotificationService
/// {
///     private readonly IPublisher _publisher;
///
///     public NotificationService(IPublisher publisher)
///     {
///         _publisher = publisher; // Only needs publishing capability
///     }
/// }
/// </code>
/// </para>
/// </remarks>
public interface IMediator : ISender, IRequester, IPublisher
{
    /// <summary>
    /// Scatters a request message to all registered scatter handlers, collecting responses
    /// as they are produced into a bounded channel for streaming consumption.
    /// </summary>
    /// <typeparam name="TMessage">The type of request message to scatter.</typeparam>
    /// <typeparam name="TResponse">The type of responses produced by scatter handlers.</typeparam>
    /// <param name="message">The request message to broadcast to all scatter handlers.</param>
    /// <param name="ct">Cancellation token for the scatter operation.</param>
    /// <returns>A <see cref="ChannelReader{TResponse}"/> for streaming responses as they are produced.</returns>
    ChannelReader<TResponse> Scatter<TMessage, TResponse>(
        TMessage message,
        CancellationToken ct = default
    )
        where TMessage : class;
}
