/*
 * Persists a collective operation by appending its uncommitted domain events to the event store,
 * then best-effort projecting them into the optional read store. It rebuilds an operation by
 * replaying its stored events through FromHistory. Stored events are used either as live objects
 * or as JSON revived through a type-name table.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ValraVan.Storage.Abstractions;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// The authoritative <see cref="ICollectiveOpRepository"/>: IEventStore (the op's event stream) +
/// an optional <see cref="ICollectiveOpReadStore"/> read-model projection.
/// </summary>
public sealed class EventSourcedCollectiveOpRepository : ICollectiveOpRepository
{
    private readonly IEventStore _eventStore;
    /// <summary>
    /// When null, SaveAsync skips the projection step entirely.
    /// </summary>
    private readonly ICollectiveOpReadStore? _readStore;   // optional fast-read projection
    private static readonly JsonSerializerOptions s_jsonOpts = new(JsonSerializerDefaults.Web);
    private readonly ILogger<EventSourcedCollectiveOpRepository> _logger;

    /// <summary>
    /// Maps a stored event type name to the CLR type its JSON is deserialized into; an event whose
    /// name is missing here is skipped on load.
    /// </summary>
    private static readonly Dictionary<string, Type> s_eventTypes = new(StringComparer.Ordinal)
    {
        ["CollectiveOpLaunched"]      = typeof(CollectiveOpLaunched),
        ["MembersElected"]            = typeof(MembersElected),
        ["SubsetApproved"]            = typeof(SubsetApproved),
        ["MemberOutcomesRecorded"]    = typeof(MemberOutcomesRecorded),
        ["MemberPredicatesEvaluated"] = typeof(MemberPredicatesEvaluated),
        ["MembersDiverged"]           = typeof(MembersDiverged),
        ["MembersRegressed"]          = typeof(MembersRegressed),
        ["ReElected"]                 = typeof(ReElected),
        ["GoalReached"]               = typeof(GoalReached),
        ["CollectiveOpClosed"]        = typeof(CollectiveOpClosed),
        ["SlaBreachRaised"]           = typeof(SlaBreachRaised),
        ["Stalled"]                   = typeof(Stalled),
        ["Unstalled"]                 = typeof(Unstalled),
    };

    public EventSourcedCollectiveOpRepository(
        IEventStore eventStore,
        ICollectiveOpReadStore? readStore,
        ILogger<EventSourcedCollectiveOpRepository> logger)
    {
        _eventStore = eventStore;
        _readStore = readStore;
        _logger = logger;
    }

    public async Task SaveAsync(CollectiveOperation operation, CancellationToken ct = default)
    {
        var uncommitted = operation.GetUncommittedEvents().ToList();
        if (uncommitted.Count == 0)
            return;

        // The stream position before this batch, assuming Version already counts pending events:
        // Version 7 with 3 uncommitted gives 4.
        var expectedVersion = operation.Version - uncommitted.Count;

        // 1. Authoritative write — the op's event stream.
        await _eventStore.AppendBatchAsync(uncommitted, expectedVersion, ct);

        // 2. Projection — update the read model (not authoritative; rebuildable).
        if (_readStore is not null)
        {
            // A projection failure is logged and swallowed, so a committed append is never
            // reported to the caller as failed.
            try
            {
                await _readStore.ApplyAsync(uncommitted, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "CollectiveOp read-model projection failed (rebuildable)");
            }
        }

        // Reached only after the append succeeds; if AppendBatchAsync throws, the events stay
        // uncommitted on the aggregate.
        operation.ClearUncommittedEvents();
    }

    public async Task<CollectiveOperation?> LoadAsync(string operationId, CancellationToken ct = default)
    {
        var stored = (await _eventStore.GetEventsAsync(operationId, ct)).ToList();
        if (stored.Count == 0)
            return null;

        var events = new List<IDomainEvent>(stored.Count);
        foreach (var e in stored)
        {
            // Events with empty data, an unmapped type name, or JSON that does not yield an
            // IDomainEvent are silently dropped.
            if (e.Event is IDomainEvent live) { events.Add(live); continue; }
            if (!string.IsNullOrEmpty(e.EventData)
                && s_eventTypes.TryGetValue(e.EventType, out var clrType)
                && JsonSerializer.Deserialize(e.EventData, clrType, s_jsonOpts) is IDomainEvent revived)
            {
                events.Add(revived);
            }
        }

        // If every stored event was dropped, the operation is reported as absent, just like an
        // empty stream.
        return events.Count > 0 ? CollectiveOperation.FromHistory(operationId, events) : null;
    }
}
