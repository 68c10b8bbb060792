using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dispatch.IO.Saga;

/// <summary>
/// Delivers bus messages (and their timeout firings) to the sagas registered through
/// <c>AddSaga</c>. This is the message-side half of the saga pipeline: the transport adapter calls
/// it after dispatching a message, and the scheduler worker calls it when a timeout is due.
/// </summary>
public interface ISagaCoordinator
{
    /// <summary>
    /// Routes a bus message to every saga that handles its type and dispatches each with the
    /// per-correlation guarantee. Messages no saga handles are ignored — sagas only ever receive
    /// bus messages through handlers registered with <c>AddSaga</c>.
    /// </summary>
    Task DeliverAsync(object message, CancellationToken ct = default);

    /// <summary>
    /// Delivers a fired <see cref="SagaTimeout"/> to its saga. By default the timeout's message is
    /// delivered like an ordinary bus message through <see cref="DeliverAsync"/>.
    /// </summary>
    Task DeliverTimeoutAsync(SagaTimeout timeout, CancellationToken ct = default)
    {
        // A null timeout is rejected here rather than surfacing later as a null message inside
        // DeliverAsync.
        ArgumentNullException.ThrowIfNull(timeout);
        // This default ignores SagaName and CorrelationId and re-correlates from the message;
        // SagaCoordinator overrides it to route by the stored saga and correlation instead.
        return DeliverAsync(timeout.Message, ct);
    }
}
