using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Reads events in committed <see cref="EventCursor"/> order with snapshot-stable pagination.
/// </summary>
public interface IResumableEventReader
{
    /// <summary>
    /// Pass the cursor returned in the previous batch to resume without skipping or repeating
    /// events.
    /// </summary>
    Task<EventBatch> ReadAsync(EventCursor from, int maxEvents, CancellationToken cancellationToken = default);
}
