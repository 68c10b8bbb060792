namespace Dispatch;

/// <summary>
/// Provides direct, handler-level invocation of the message dispatch machinery without going
/// through the pipeline or the registered handler service graph.
/// </summary>
/// <remarks>
/// <para>
/// Both the source-generated <see cref="IFireDispatcher"/> dispatch table and the dynamic
/// handler registry populate this dispatcher. Pipeline decorators <em>resolve</em> the
/// dispatcher rather than resolving <see cref="IMediator"/>, which restores a strict inward
/// dependency flow: the pipeline depends on the dispatcher, and the mediator depends on the
/// pipeline. Any number of pipeline layers may register their own decorators independently
/// without causing cycles.
/// </para>
/// <para>
/// <b>Lifetime:</b> singleton. Dynamic handlers are registered on this dispatcher's internal
/// lists, and <see cref="IMediator"/> is scoped, so a multicast dynamic handler must be visible
/// to all mediator scopes. The per-scope registered-handler path goes through the mediator and
/// therefore, by construction, does not traverse the pipeline — a scoped behavior can never wrap
/// resolved handlers per scope, so a singleton dispatcher cannot contradict any pipeline
/// registry.
/// </para>
/// <para>
/// This interface is internal infrastructure; application code uses <see cref="IMediator"/>.
/// </para>
/// </remarks>
public interface IDynamicDispatcher
{
    /// <summary>Returns <c>true</c> if any send handler (registered or dynamic) exists for <paramref name="messageType"/>.</summary>
    bool HasSendHandler(Type messageType);

    /// <summary>Returns <c>true</c> if any request handler (registered or dynamic) exists for <paramref name="messageType"/>.</summary>
    bool HasRequestHandler(Type messageType);

    /// <summary>
    /// Invokes only the genuinely dynamic (runtime-registered) send handlers for
    /// <typeparamref name="TMessage"/>, in registration order, with no pipeline and no
    /// registered-handler resolution. A no-op if none exist. Registered handlers are dispatched
    /// separately by the caller.
    /// </summary>
    Task SendDynamicAsync<TMessage>(TMessage message, CancellationToken ct)
        where TMessage : class;

    /// <summary>
    /// Invokes the dynamic (runtime-registered) request handler for
    /// <typeparamref name="TMessage"/> and <typeparamref name="TResponse"/>, with no pipeline,
    /// and returns its response.
    /// </summary>
    Task<TResponse> RequestDynamicAsync<TMessage, TResponse>(TMessage message, CancellationToken ct)
        where TMessage : class;
}
