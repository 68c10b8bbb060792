/*
 * Builds one time-ordered replay timeline for a focus key from three sources: domain events in the
 * event store, inference events in the inference store and the newest snapshot in the database.
 * Agent IDs found in event payloads decide whose inference history is fetched, so events must be
 * read first. Event and inference entries are merged into one list, filtered by the optional
 * query's time window and agent, then sorted and capped. The snapshot is attached separately and
 * is not filtered. Snapshot lookup failures are logged and leave the snapshot null, while event
 * and inference store exceptions are not caught here.
 */
using ValraVan.Application.Abstractions.Replay;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Infrastructure.Replay;

public sealed class FocusReplayReader : IFocusReplayReader
{
    /// <summary>
    /// The per-agent fetch size and the entry limit when no query gives one.
    /// </summary>
    private const int Cap = 500;

    private readonly IEventStore _events;
    private readonly ValraVan.Application.Abstractions.IFocusInferenceStore _inference;
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<FocusReplayReader> _logger;

    public FocusReplayReader(
        IEventStore events,
        ValraVan.Application.Abstractions.IFocusInferenceStore inference,
        IDbContextFactory<ValraVanDbContext> dbFactory,
        Microsoft.Extensions.Logging.ILogger<FocusReplayReader> logger)
    {
        _events = events;
        _inference = inference;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<FocusTimeline> GetTimelineAsync(string focusKey, FocusTimelineQuery query = null, CancellationToken ct = default)
    {
        // Collect entries from the three sources, then merge+sort+cap uniformly below.
        var entries = new List<FocusTimelineEntry>();
        // With ordinal comparison, an agent ID seen in many events is fetched only once, but IDs
        // that differ only in case count as separate agents.
        var agentIds = new HashSet<string>(StringComparer.Ordinal);
        FocusTimelineSnapshot snapshot = null;

        // a) Domain events for this stream, ordered by StoredAt.
        var streamId = focusKey;
        // The focus key is used directly as the event stream ID, and a null result is treated as
        // an empty stream below.
        var streamEvents = await _events.GetEventsAsync(streamId, ct).ConfigureAwait(false);

        foreach (var env in streamEvents ?? Enumerable.Empty<EventEnvelope>())
        {
            entries.Add(EventToEntry(env));

            // Track agent IDs seen in event data.
            CollectAgentId(env, agentIds);
        }

        // b) Recent inference events of this focus per tracked agent; [From,To] is applied below.
        //    If no agents have been seen, or inference is excluded, the stage is omitted.
        foreach (var agentId in query?.ExcludeInference == true ? [] : agentIds)
        {
            // Each agent adds up to Cap entries, so before the merge the list can hold many more
            // than Cap. Every seen agent is fetched even when query.AgentId later keeps only one.
            var inferenceEntries = await _inference.GetRecentAsync(
                focusKey, agentId, Cap, ct).ConfigureAwait(false);

            foreach (var ie in inferenceEntries ?? Enumerable.Empty<ValraVan.Application.Abstractions.Models.InferenceEventEntry>())
            {
                entries.Add(InferenceToEntry(ie));
            }
        }

        // c) Latest FocusSnapshotEntity for this focus, newest CommittedAt first.
        try
        {
            // The context comes from the factory and is disposed when this block ends. Any
            // exception while opening or querying it, cancellation included, goes to the catch
            // below.
            await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

            var snapshotEntity = await db.Set<ValraVan.Storage.EfCore.Entities.FocusSnapshotEntity>()
                .AsNoTracking()
                .Where(s => s.FocusKey == focusKey)
                .OrderByDescending(s => s.CommittedAt)
                .FirstOrDefaultAsync(ct).ConfigureAwait(false);

            if (snapshotEntity is not null)
            {
                // ItemCount is the length of the persisted Items array.
                var itemCount = CountSnapshotItems(snapshotEntity.FocusDataJson);

                snapshot = new FocusTimelineSnapshot
                {
                    SnapshotId = snapshotEntity.SnapshotId,
                    CommittedAt = snapshotEntity.CommittedAt,
                    CommittedBy = snapshotEntity.CommittedBy,
                    Synthesis = snapshotEntity.Summary,
                    ItemCount = itemCount,
                };
                _logger.LogDebug(
                    "Queried snapshot for FocusKey={FocusKey}: ItemCount={ItemCount}, CommittedAt={CommittedAt}",
                    focusKey, itemCount, snapshotEntity.CommittedAt);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed querying snapshot for {FocusKey}", focusKey);
        }

        // 4) Merge — filter by [From,To] and agent, sort by Timestamp ascending, keep the
        //    first Limit entries; Truncated tells that more followed.
        var limit = query?.Limit ?? Cap;
        // OrderBy is stable, so entries with equal timestamps keep their insertion order: events
        // first, then inference entries in agent order. Example: with no Limit and 620 entries
        // passing the filter, Entries keeps the first 500 and Truncated is true.
        var sorted = entries
            .Where(e => (query?.From == null || e.Timestamp >= query.From)
                && (query?.To == null || e.Timestamp <= query.To)
                && (query?.AgentId == null || e.AgentId == query.AgentId))
            .OrderBy(e => e.Timestamp)
            .ToList();

        // A Limit of 0 gives no entries and sets Truncated whenever any entry matched.
        return new FocusTimeline { FocusKey = focusKey, Entries = sorted.Take(limit).ToList(), Snapshot = snapshot, Truncated = sorted.Count > limit };
    }

    /// <summary>
    /// Adds the payload's top-level AgentId only when the root is an object and the value is a
    /// non-empty string. Nested AgentId fields, non-string values and malformed JSON are skipped.
    /// </summary>
    private static void CollectAgentId(EventEnvelope env, HashSet<string> agentIds)
    {
        if (string.IsNullOrEmpty(env.EventData))
            return;

        try
        {
            using var doc = JsonDocument.Parse(env.EventData);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("AgentId", out var agentIdEl) && agentIdEl.ValueKind == JsonValueKind.String)
                {
                    var id = agentIdEl.GetString();
                    if (!string.IsNullOrEmpty(id))
                        agentIds.Add(id);
                }
            }
        }
        catch (JsonException) { /* ignore unparseable event data */ }
    }

    /// <summary>
    /// Parses the event data again, apart from CollectAgentId, and copies each top-level property
    /// into Payload through ToBoxed; each of the four trace keys is set only when it holds a
    /// string. A non-object root or malformed JSON leaves Payload and all four keys null, and the
    /// timestamp is always StoredAt.
    /// </summary>
    private static FocusTimelineEntry EventToEntry(EventEnvelope env)
    {
        string agentId = null;
        string runId = null;
        string traceId = null;
        string spanId = null;
        Dictionary<string, object> payload = null;

        // Try to extract trace keys from event payload.
        if (!string.IsNullOrEmpty(env.EventData))
        {
            try
            {
                using var doc = JsonDocument.Parse(env.EventData);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    payload = new Dictionary<string, object>();
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        payload[prop.Name] = ToBoxed(prop.Value);
                    }

                    if (payload.TryGetValue("AgentId", out var a) && a is string s1) agentId = s1;
                    if (payload.TryGetValue("RunId", out var r) && r is string s2) runId = s2;
                    if (payload.TryGetValue("OtelTraceId", out var t) && t is string s3) traceId = s3;
                    if (payload.TryGetValue("OtelSpanId", out var sp) && sp is string s4) spanId = s4;
                }
            }
            catch (JsonException) { /* ignore unparseable event data */ }
        }

        return new FocusTimelineEntry
        {
            Timestamp = env.StoredAt,
            Source = FocusTimelineSource.Event,
            Type = env.EventType,
            AgentId = agentId,
            RunId = runId,
            OtelTraceId = traceId,
            OtelSpanId = spanId,
            Payload = payload
        };
    }

    /// <summary>
    /// Inference entries carry no RunId, and their Payload always has the same five keys, even when
    /// values are null.
    /// </summary>
    private static FocusTimelineEntry InferenceToEntry(ValraVan.Application.Abstractions.Models.InferenceEventEntry e)
        => new()
        {
            Timestamp = e.Timestamp,
            Source = FocusTimelineSource.Inference,
            Type = e.EventType,
            AgentId = e.AgentId,
            OtelTraceId = e.OtelTraceId,
            OtelSpanId = e.OtelSpanId,
            Payload = new Dictionary<string, object>
            {
                ["toolName"] = e.ToolName,
                ["toolCallId"] = e.ToolCallId,
                ["text"] = e.Text,
                ["status"] = e.Status,
                ["durationMs"] = e.DurationMs
            }
        };

    /// <summary>
    /// A number that fits a long becomes a long and any other number a double, so 42 gives 42L
    /// while 1.5 or 1e30 give a double. Objects and arrays are kept as raw JSON text, not as nested
    /// dictionaries.
    /// </summary>
    private static object ToBoxed(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String: return el.GetString();
            case JsonValueKind.Number: return el.TryGetInt64(out var l) ? (object)l : el.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Null: return null;
            default: return el.GetRawText();
        }
    }

    // Length of the persisted snapshot's Items array.
    private static int CountSnapshotItems(string focusDataJson)
    {
        // Returns 0 for null or empty text, malformed JSON, a non-object root or an absent or
        // non-array Items, so 0 can mean an empty snapshot or data that did not parse;
        // {"Items":[1,2,3]} gives 3.
        if (string.IsNullOrEmpty(focusDataJson))
            return 0;

        try
        {
            using var doc = JsonDocument.Parse(focusDataJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("Items", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                return items.GetArrayLength();
            }
        }
        catch (JsonException) { /* ignore unparseable snapshot data */ }

        return 0;
    }
}
