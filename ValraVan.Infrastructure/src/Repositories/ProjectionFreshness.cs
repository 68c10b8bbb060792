using ValraVan.Storage.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// Detects and repairs a stale read projection on load: compares the projection's stored version
/// against the event stream and, if behind, replays the stream through the supplied fold — so a
/// correct snapshot is never refolded (<c>snapshot.Version &gt;= stream version → no-op</c>) and a
/// stale one heals in one load.
/// </summary>
internal static class ProjectionFreshness
{
    public static async Task<T?> ReadAsync<T>(
        T? snapshot, string id,
        IEventStore eventStore,
        Func<string, IEnumerable<IDomainEvent>, T> fold,
        ILogger logger,
        CancellationToken cancellationToken) where T : class, IAggregateRoot
    {
        var streamVersion = await eventStore.GetAggregateVersionAsync(id, cancellationToken).ConfigureAwait(false);
        // A zero stream version means no events, so whatever snapshot exists, including null, is
        // returned unchanged.
        if (streamVersion == 0) return snapshot; // no event history to project from
        // A snapshot at or beyond the stream version is trusted as is; for example snapshot 7
        // against stream 5 is not refolded.
        if (snapshot is not null && snapshot.Version >= streamVersion) return snapshot; // fresh — byte-identical

        var rows = (await eventStore.GetEventsAsync(id, cancellationToken).ConfigureAwait(false)).ToList();
        // Rows whose event failed to decode carry a null Event; comparing counts afterwards
        // detects any such gap.
        var events = rows.Where(e => e.Event is not null).Select(e => e.Event!).ToList();
        if (events.Count != rows.Count)
        {
            // Some stored events could not be decoded: don't rebuild from a partial stream,
            // serve the stale snapshot and log it loudly.
            logger.LogError(
                "{Aggregate} {Id}: {Undecodable} of {Total} stored events could not be decoded, so the aggregate was NOT rebuilt from them. "
                + "Serving the projection at version {SnapshotVersion} against stream version {StreamVersion}.",
                typeof(T).Name, id, rows.Count - events.Count, rows.Count, snapshot?.Version, streamVersion);
            // Null here when there was no snapshot, even though the stream has events.
            return snapshot;
        }

        // The fold receives every decoded event in store order and must produce the whole
        // aggregate from scratch.
        return fold(id, events);
    }
}
