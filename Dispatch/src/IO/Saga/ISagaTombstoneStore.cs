namespace Dispatch.IO.Saga;

/// <summary>
/// Remembers, for a retention window, that a saga instance completed, so a redelivered starter
/// message does not start it again.
/// </summary>
public interface ISagaTombstoneStore
{
    /// <summary>Records (or refreshes) the tombstone of a completed instance.</summary>
    Task RecordAsync(string sagaName, string correlationId, CancellationToken ct);

    /// <summary>True while an unexpired tombstone exists for the instance.</summary>
    Task<bool> ExistsAsync(string sagaName, string correlationId, CancellationToken ct);
}
