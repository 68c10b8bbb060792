/*
 * Turns the application layer's focus queries, stores and agent registry into UI model records for
 * the server side of the UI focus service. Each public method builds a request or calls a store,
 * checks the result, and copies fields into UI types. A failed or empty handler result becomes
 * null or an empty shape rather than an exception. The private mappers at the bottom are shared by
 * several methods, while drill and graph-node mapping is handed to ServerSearchService. Only
 * ListAttachmentsAsync reads the caller's identity, using it to scope the attachment lookup to a
 * tenant.
 */
using ValraVan.Api.Models;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Replay;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side IUiFocusService. Narrow focus-status adapter exposing the
/// coordinator-state view, explore data, timeline and attachments of a focus.
/// Delegates to the application query handlers and stores.
/// </summary>
public sealed class ServerFocusService : IUiFocusService
{
    /// <summary>
    /// Injected dependencies are assigned once in the constructor and never reassigned, so the
    /// service keeps no per-call state of its own.
    /// </summary>
    private readonly IFocusStatusQueryHandler _statusHandler;
    private readonly IExploreQueryHandler _exploreHandler;
    private readonly IDrillQueryHandler _drillHandler;
    private readonly IGraphTraverseHandler _graphHandler;
    private readonly IFocusInferenceStore _inferenceStore;
    private readonly IAgentRegistry _agentRegistry;
    private readonly IFocusReplayReader _replayReader;
    private readonly ISimilarQueryHandler _similarHandler;
    /// <summary>
    /// Attachment lookups are keyed by tenant as well as focus key, so this store is only ever
    /// queried together with the identity below.
    /// </summary>
    private readonly ValraVan.Application.Abstractions.Focus.IFocusAttachmentStore _attachmentStore;
    /// <summary>
    /// Supplies the tenant id that ListAttachmentsAsync needs; no other method here reads it.
    /// </summary>
    private readonly ValraVan.UI.Abstractions.IIdentityContext _identity;

    public ServerFocusService(
        IFocusStatusQueryHandler statusHandler,
        IExploreQueryHandler exploreHandler,
        IDrillQueryHandler drillHandler,
        IGraphTraverseHandler graphHandler,
        IFocusInferenceStore inferenceStore,
        IAgentRegistry agentRegistry,
        IFocusReplayReader replayReader,
        ISimilarQueryHandler similarHandler,
        ValraVan.Application.Abstractions.Focus.IFocusAttachmentStore attachmentStore,
        ValraVan.UI.Abstractions.IIdentityContext identity)
    {
        _statusHandler = statusHandler;
        _exploreHandler = exploreHandler;
        _drillHandler = drillHandler;
        _graphHandler = graphHandler;
        _inferenceStore = inferenceStore;
        _agentRegistry = agentRegistry;
        _replayReader = replayReader;
        _similarHandler = similarHandler;
        _attachmentStore = attachmentStore;
        _identity = identity;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ValraVan.UI.Abstractions.Models.UiFocusAttachmentInfo>> ListAttachmentsAsync(
        string focusKey, CancellationToken ct = default)
    {
        // With no tenant (null or empty), the store is never called and the caller gets an empty
        // list, the same as a focus with no attachments.
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return Array.Empty<ValraVan.UI.Abstractions.Models.UiFocusAttachmentInfo>();
        var items = await _attachmentStore.ListAsync(tenantId, focusKey, ct);
        // Both route segments are escaped with Uri.EscapeDataString, so a name such as "a b/c.txt"
        // becomes "a%20b%2Fc.txt" and its slash cannot split the URL into extra path segments.
        return items
            .Select(a => new ValraVan.UI.Abstractions.Models.UiFocusAttachmentInfo(
                a.Name,
                a.ContentType,
                a.SizeBytes,
                a.CreatedAtUtc,
                DownloadUrl: $"/api/focus/{Uri.EscapeDataString(focusKey)}/attachments/{Uri.EscapeDataString(a.Name)}"))
            .ToList();
    }


    /// <inheritdoc />
    public async Task<ValraVan.UI.Abstractions.Models.UiFocusTimeline> GetTimelineAsync(
        string focusKey, DateTime? from = null, DateTime? until = null,
        int limit = 500, string? agentId = null, bool excludeInference = false,
        CancellationToken ct = default)
    {
        // The caller's limit is clamped before reaching the reader: 0 becomes 1, 10000 becomes
        // 5000, and the default 500 passes unchanged. A blank or whitespace agentId is sent as
        // null rather than as an empty filter value.
        var query = new FocusTimelineQuery
        {
            From = from,
            To = until,
            Limit = Math.Clamp(limit, 1, 5000),
            AgentId = string.IsNullOrWhiteSpace(agentId) ? null : agentId,
            ExcludeInference = excludeInference,
        };
        var tl = await _replayReader.GetTimelineAsync(focusKey, query, ct);
        // A missing snapshot stays null, and any timeline source value outside the three known
        // cases is reported to the UI as Event.
        return new ValraVan.UI.Abstractions.Models.UiFocusTimeline
        {
            FocusKey = tl.FocusKey,
            Snapshot = tl.Snapshot is null ? null : new ValraVan.UI.Abstractions.Models.UiFocusTimelineSnapshot(
                tl.Snapshot.SnapshotId, tl.Snapshot.CommittedAt, tl.Snapshot.CommittedBy, tl.Snapshot.Synthesis, tl.Snapshot.ItemCount),
            Truncated = tl.Truncated,
            Entries = tl.Entries.Select(e => new ValraVan.UI.Abstractions.Models.UiFocusTimelineEntry
            {
                Timestamp = e.Timestamp,
                Source = e.Source switch
                {
                    FocusTimelineSource.Event     => ValraVan.UI.Abstractions.Models.UiFocusTimelineSource.Event,
                    FocusTimelineSource.Inference => ValraVan.UI.Abstractions.Models.UiFocusTimelineSource.Inference,
                    FocusTimelineSource.Snapshot  => ValraVan.UI.Abstractions.Models.UiFocusTimelineSource.Snapshot,
                    _                              => ValraVan.UI.Abstractions.Models.UiFocusTimelineSource.Event,
                },
                Type = e.Type,
                AgentId = e.AgentId,
                RunId = e.RunId,
                OtelTraceId = e.OtelTraceId,
                OtelSpanId = e.OtelSpanId,
                Payload = e.Payload,
            }).ToList(),
        };
    }

    /// <inheritdoc />
    public async Task<UiFocusStatusResponse?> GetStatusAsync(string focusKey, CancellationToken ct)
    {
        // Both a failed result and a successful result with no value map to null, so callers
        // cannot tell the two apart from this method.
        var result = await _statusHandler.HandleAsync(new FocusStatusRequest(focusKey), ct);
        if (!result.IsSuccess || result.Value is null) return null;
        return MapStatus(result.Value);
    }

    /// <inheritdoc />
    public async Task<UiFocusExploreData?> GetExploreAsync(string focusKey, int limit, CancellationToken ct)
    {
        // The explore request always asks for the "full" level with the caller's limit, unlike the
        // one-item lookup in GetRelatedExperiencesAsync.
        var result = await _exploreHandler.HandleAsync(new ExploreRequest(focusKey, Level: "full", Limit: limit), ct);
        if (!result.IsSuccess || result.Value is null)
        {
            // An unanswerable explore (unknown focus key / no memories yet) is a valid,
            // non-failing response — return an empty explore shape instead of an error.
            return new UiFocusExploreData(null, Array.Empty<UiFocusItemInfo>(), null, 0, null);
        }

        // A null Items list becomes an empty list, but null Memories and Stash are passed on as
        // null, so UI code must handle null for those two.
        var response = result.Value;
        return new UiFocusExploreData(
            response.FocusText,
            response.Items?.Select(i => new UiFocusItemInfo(i.Key, i.Type, i.Tags, i.Preview)).ToList() ?? new List<UiFocusItemInfo>(),
            response.Memories?.Select(m => new UiFocusMemoryInfo(m.Id, m.Preview, m.Category, m.ProducedBy, m.CreatedAt)).ToList(),
            response.MemoryCount,
            response.Stash?.Select(s => new UiFocusStashInfo(s.Key, s.Type, s.Tags, s.EvictedAt)).ToList());
    }

    // Related experiences of a focus: the experiences/memories most similar to it.
    // The query text is the task hint handed off with the focus if given; else the
    // focus's explore text; else the focus key itself.
    /// <inheritdoc />
    public async Task<IReadOnlyList<UiSimilarResult>> GetRelatedExperiencesAsync(
        string focusKey, int limit, string? queryHint, CancellationToken ct)
    {
        // The key is the last-resort query text, and it is overwritten only by a non-blank hint or
        // non-blank explore text.
        var queryText = focusKey;
        if (!string.IsNullOrWhiteSpace(queryHint))
        {
            queryText = queryHint!;
        }
        else
        {
            try
            {
                // This explore call exists only to read FocusText, so it asks for no level and a
                // single item. Any exception it throws is swallowed and leaves the key as the
                // query text.
                var explore = await _exploreHandler.HandleAsync(
                    new ExploreRequest(focusKey, Level: null, Limit: 1), ct);
                if (explore.IsSuccess && !string.IsNullOrWhiteSpace(explore.Value?.FocusText))
                    queryText = explore.Value.FocusText!;
            }
            catch
            {
                // ignore — fall back to the key
            }
        }

        // The caller's limit is passed through unclamped, unlike the timeline limit.
        var request = new SimilarRequest(queryText, Limit: limit);
        var result = await _similarHandler.HandleAsync(request, ct);
        // A failed search or a missing result list yields an empty list, so callers never receive
        // null here.
        if (!result.IsSuccess || result.Value?.Results is null)
            return Array.Empty<UiSimilarResult>();

        return result.Value.Results
            .Select(r => new UiSimilarResult(
                r.Source, r.Key, r.Title, r.Tags, r.Preview, r.Score, r.Category))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<UiDrillResponse?> DrillAsync(string id, string itemKey, CancellationToken ct)
    {
        // The drill reply shape is shared with search, so its mapping is reused from
        // ServerSearchService rather than duplicated.
        var result = await _drillHandler.HandleAsync(new DrillRequest(id, itemKey), ct);
        return result.IsSuccess && result.Value is not null ? ServerSearchService.MapDrillResponsePublic(result.Value) : null;
    }

    /// <inheritdoc />
    public async Task<UiGraphTraverseResponse?> TraverseGraphAsync(string experienceId, int hops, int limit, CancellationToken ct)
    {
        // Hops and limit go to the traversal handler unchanged, and a failed or empty result
        // becomes null.
        var result = await _graphHandler.HandleAsync(
            new GraphTraverseRequest(experienceId, hops, limit), ct);
        if (!result.IsSuccess || result.Value is null) return null;
        var r = result.Value;
        // Each node is converted by the same public mapper that search uses, so node fields stay
        // consistent across both views.
        return new UiGraphTraverseResponse(r.StartNode, r.Hops, r.NodeCount,
            r.Nodes.Select(ServerSearchService.MapGraphNodePublic).ToList());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<UiInferenceEventEntry>> GetRunEventsAsync(
        string focusKey, string agentId, string runId, int count, CancellationToken ct)
    {
        // This reads the inference store directly with no result wrapper, so any store exception
        // reaches the caller instead of becoming an empty list.
        var events = await _inferenceStore.GetRunEventsAsync(focusKey, agentId, runId, count, ct);
        return events.Select(MapInferenceEvent).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<UiAgentNameEntry>> ResolveAgentNamesAsync(
        IEnumerable<string> agentIds, CancellationToken ct)
    {
        // Ids are looked up one at a time, in input order. An id with no card, or whose lookup
        // throws, is skipped, so the result can be shorter than the input, and a repeated id
        // yields repeated entries.
        var results = new List<UiAgentNameEntry>();
        foreach (var id in agentIds)
        {
            try
            {
                var card = await _agentRegistry.GetAsync(id, ct);
                if (card is not null)
                {
                    // FriendlyName is used unless it is null (an empty friendly name is kept).
                    // With Name "coder" and BridgeName "box1" the result is "coder@box1". An empty
                    // BridgeName falls back to WorkstationName, and if both are empty the bare
                    // name is used.
                    var displayName = card.FriendlyName ?? card.Name;
                    // Append teammate/box identity so duplicate AI producers are distinguishable.
                    var box = !string.IsNullOrEmpty(card.BridgeName) ? card.BridgeName : card.WorkstationName;
                    if (!string.IsNullOrEmpty(box)) displayName = $"{displayName}@{box}";
                    results.Add(new UiAgentNameEntry(id, displayName));
                }
            }
            catch { }
        }
        return results;
    }

    // ─── Mapping ─────────────────────────────────────────────────────────────

    private static UiFocusStatusResponse MapStatus(FocusStatusResponse s) => new()
    {
        FocusKey = s.FocusKey,
        Mode = s.Mode,
        SceneSetterId = s.SceneSetterId,
        TempLeaderId = s.TempLeaderId,
        Tasks = s.Tasks is null ? null : new UiFocusTaskListData { Tasks = s.Tasks.Tasks?.Select(MapTask).ToList() },
        Cursors = s.Cursors?.Select(MapCursor).ToList(),
        VoteSummary = s.VoteSummary,
        AuditCount = s.AuditCount,
        RecentAudit = s.RecentAudit?.Select(MapAudit).ToList(),
        Heartbeat = s.Heartbeat is null ? null : new UiFocusHeartbeatData
        {
            AgentId = s.Heartbeat.AgentId,
            Timestamp = s.Heartbeat.Timestamp,
            IntervalMs = s.Heartbeat.IntervalMs,
        },
        HandoffSummary = s.HandoffSummary,
        InferenceStreams = s.InferenceStreams?.ToDictionary(kvp => kvp.Key, kvp => (IReadOnlyList<UiInferenceEventEntry>)kvp.Value.Select(MapInferenceEvent).ToList()),
        Runs = s.Runs?.ToDictionary(kvp => kvp.Key, kvp => (IReadOnlyList<UiInferenceRunSummary>)kvp.Value.Select(MapRunSummary).ToList()),
    };

    /// <summary>
    /// Null findings and a null driver stay null. Otherwise each finding copies its content, vote
    /// score and status, and the driver's run figures are copied field for field.
    /// </summary>
    private static UiFocusCursorData MapCursor(FocusCursorData c) => new()
    {
        AgentId = c.AgentId,
        ModelTier = c.ModelTier,
        Expertise = c.Expertise,
        Findings = c.Findings?
            .Select(f => new UiCursorFindingData { Content = f.Content, VoteScore = f.VoteScore, Status = f.Status })
            .ToList(),
        LastHeartbeat = c.LastHeartbeat,
        Status = c.Status,
        DriverType = c.DriverType,
        Driver = c.Driver is null ? null : new UiCursorDriverConfig
        {
            Instruction = c.Driver.Instruction,
            MaxToolCalls = c.Driver.MaxToolCalls,
            ToolCallCount = c.Driver.ToolCallCount,
            TokensUsed = c.Driver.TokensUsed,
            Synthesis = c.Driver.Synthesis,
            Error = c.Driver.Error,
            RunId = c.Driver.RunId,
        },
    };

    /// <summary>
    /// Called by MapStatus for each task, and only when the task list itself is non-null. A null
    /// inner list stays null.
    /// </summary>
    private static UiFocusTaskData MapTask(FocusTaskData t) => new()
    {
        Description = t.Description,
        Expertise = t.Expertise,
        Status = t.Status,
        ClaimedBy = t.ClaimedBy,
        ClaimedAt = t.ClaimedAt,
        CompletedAt = t.CompletedAt,
        Phase = t.Phase,
    };

    /// <summary>
    /// Copies each recent audit entry for MapStatus. AuditCount is taken separately from the
    /// status, so it can exceed the number of entries mapped here.
    /// </summary>
    private static UiFocusAuditEntry MapAudit(FocusAuditEntry a) => new()
    {
        Timestamp = a.Timestamp,
        AgentId = a.AgentId,
        Action = a.Action,
        Details = a.Details,
    };

    /// <summary>
    /// Shared by the status inference streams and by GetRunEventsAsync, so a field added here
    /// appears in both views.
    /// </summary>
    private static UiInferenceEventEntry MapInferenceEvent(InferenceEventEntry e) => new()
    {
        EventType = e.EventType,
        ToolName = e.ToolName,
        ToolCallId = e.ToolCallId,
        Text = e.Text,
        Status = e.Status,
        DurationMs = e.DurationMs,
    };

    /// <summary>
    /// Input, output and total token counts are copied as given. TokensUsed is not recomputed from
    /// the other two, so the UI shows whatever total the store recorded.
    /// </summary>
    private static UiInferenceRunSummary MapRunSummary(InferenceRunSummary r) => new()
    {
        RunId = r.RunId,
        Instruction = r.Instruction,
        StartedAt = r.StartedAt,
        Status = r.Status,
        Synthesis = r.Synthesis,
        Error = r.Error,
        ToolCallCount = r.ToolCallCount,
        InputTokens = r.InputTokens,
        OutputTokens = r.OutputTokens,
        TokensUsed = r.TokensUsed,
    };
}
