namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// Read side of the silent-event log — the one bounded spot that lets the
/// SYSTEM reason over high-volume, low-signal event history without
/// digesting all of it through an LLM: fixed-SQL aggregation here,
/// conclusion-sized summaries handed on. Kept off
/// <see cref="ISilentEventLog"/>'s write contract.
/// </summary>
public interface ISilentEventReadStore
{
    /// <summary>
    /// Silent-event counts grouped by (plugin, action, target) since
    /// <paramref name="since"/> (UTC, compared against StoredAt), highest
    /// count first, at most <paramref name="top"/> buckets.
    /// </summary>
    Task<IReadOnlyList<SilentEventBucket>> GetSilentSummaryAsync(
        DateTime since, int top, CancellationToken ct = default);
}
