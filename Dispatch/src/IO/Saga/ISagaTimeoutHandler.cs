namespace Dispatch.IO.Saga;

/// <summary>Gets the first look at a fired timeout before it is routed to its saga.</summary>
public interface ISagaTimeoutHandler
{
    /// <summary>Returns <c>true</c> when the timeout was handled here and must not reach the saga.</summary>
    Task<bool> TryHandleAsync(SagaTimeout timeout, CancellationToken ct);
}
