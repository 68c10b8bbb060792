using Dispatch;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Handles a <see cref="FederationDispatch" /> by doing nothing.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this is a no-op.</b> A host with no outbox registers this handler, so the event quietly goes nowhere
/// rather than failing a host that has nothing to do with federation.
/// </para>
/// </remarks>
public sealed class FederationDispatchNoOpHandler : IEventHandler<FederationDispatch>
{
    /// <inheritdoc />
    public Task HandleAsync(FederationDispatch @event, CancellationToken ct) => Task.CompletedTask;
}
