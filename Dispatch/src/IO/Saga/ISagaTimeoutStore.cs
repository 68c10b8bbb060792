namespace Dispatch.IO.Saga;

/// <summary>Holds scheduled <see cref="SagaTimeout"/>s until they fall due.</summary>
public interface ISagaTimeoutStore
{
    /// <summary>Stores a timeout.</summary>
    Task ScheduleAsync(SagaTimeout timeout, CancellationToken ct);

    /// <summary>
    /// Removes and returns up to <paramref name="batchSize"/> timeouts due at or before
    /// <paramref name="now"/>, earliest first; each timeout is claimed by one caller only.
    /// </summary>
    Task<IReadOnlyList<SagaTimeout>> ClaimDueAsync(DateTimeOffset now, int batchSize, CancellationToken ct);

    /// <summary>Drops every pending timeout of one saga instance.</summary>
    Task CancelAsync(string sagaName, string correlationId, CancellationToken ct);
}
