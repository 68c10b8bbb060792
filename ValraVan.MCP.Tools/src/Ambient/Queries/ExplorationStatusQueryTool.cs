/*
 * Builds a status snapshot of one focus from its stored JSON, agent cursors, votes, audit log,
 * heartbeat, memory and per-agent inference history, and returns it as a FocusStatusResponse.
 * HandleAsync validates the key, then loads the focus and its cursors one after another. It then
 * starts the remaining store reads together and awaits them as a group. Each cursor with a driver
 * gets its own inference load through LoadInferenceForCursorAsync. When the request carries a
 * Since time, audit entries and findings are narrowed to newer items and a delta summary is
 * attached; exceptions after validation become a status_error result.
 */
using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>
/// Keeps no per-request state: every field is a store or logger injected once and reused by each
/// call.
/// </summary>
public class ExplorationStatusQueryTool : IFocusStatusQueryHandler
{
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IFocusCursorStore _cursorStore;
    private readonly IFocusVoteStore _voteStore;
    private readonly IFocusAuditStore _auditStore;
    private readonly IFocusHeartbeatStore _heartbeatStore;
    private readonly IFocusInferenceStore _inferenceStore;
    private readonly IFocusMemoryStore _memoryStore;
    private readonly ILogger<ExplorationStatusQueryTool> _logger;

    public ExplorationStatusQueryTool(
        IFocusCoherenceStore coherenceStore,
        IFocusCursorStore cursorStore,
        IFocusVoteStore voteStore,
        IFocusAuditStore auditStore,
        IFocusHeartbeatStore heartbeatStore,
        IFocusInferenceStore inferenceStore,
        IFocusMemoryStore memoryStore,
        ILogger<ExplorationStatusQueryTool> logger)
    {
        // Each dependency is checked here, so a missing one fails at construction instead of as a
        // NullReferenceException in the middle of a request.
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _cursorStore = cursorStore ?? throw new ArgumentNullException(nameof(cursorStore));
        _voteStore = voteStore ?? throw new ArgumentNullException(nameof(voteStore));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _heartbeatStore = heartbeatStore ?? throw new ArgumentNullException(nameof(heartbeatStore));
        _inferenceStore = inferenceStore ?? throw new ArgumentNullException(nameof(inferenceStore));
        _memoryStore = memoryStore ?? throw new ArgumentNullException(nameof(memoryStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<FocusStatusResponse>> HandleAsync(FocusStatusRequest request, CancellationToken cancellationToken = default)
    {
        // Validation runs before the stopwatch and the try block, so a bad key returns
        // invalid_input without any store being queried or anything being logged.
        if (!FocusKeyValidator.IsValid(request.FocusKey))
            return Result<FocusStatusResponse>.Failure(new Error("invalid_input", "FocusKey must be 1-128 characters using only letters, digits, dashes, underscores, dots, or colons"));

        var sw = Stopwatch.StartNew();

        try
        {
            // The focus is read first because a missing or empty value ends the request with
            // not_found before any other store is touched.
            var focusJson = await _coherenceStore.GetFocusJsonAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);

            if (string.IsNullOrEmpty(focusJson))
                return Result<FocusStatusResponse>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));

            // A stored JSON literal null deserializes to null; falling back to an empty FocusData
            // with the requested key keeps the later member reads working.
            var focus = JsonSerializer.Deserialize<FocusData>(focusJson, SafeJson.CamelCase)
                         ?? new FocusData { FocusKey = request.FocusKey };

            Dictionary<string, string> allCursorsData;
            try
            {
                allCursorsData = await _cursorStore.GetAllCursorsAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex.Message.Contains("WRONGTYPE"))
            {
                // When the message contains WRONGTYPE, the cursor key is deleted and treated as
                // empty so the status call still succeeds with no cursors; any other exception
                // goes to the outer catch.
                _logger.LogWarning("WRONGTYPE error on cursors key for {FocusKey}, deleting corrupted key", request.FocusKey);
                await _cursorStore.DeleteAllCursorsAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);
                allCursorsData = new Dictionary<string, string>();
            }

            // Each cursor is deserialized on its own, so one malformed entry is logged with its
            // dictionary key and skipped instead of failing the whole status; entries that
            // deserialize to null are dropped.
            var cursorData = new List<FocusCursorData>(allCursorsData.Count);
            foreach (var kvp in allCursorsData)
            {
                try
                {
                    var cursor = JsonSerializer.Deserialize<FocusCursorData>(kvp.Value, SafeJson.CamelCase);
                    if (cursor is not null)
                        cursorData.Add(cursor);
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "Failed to deserialize cursor for agent {AgentId}", kvp.Key);
                }
            }

            // Only cursors with a Driver get inference history loaded; cursors without one still
            // appear in the response.
            var activeCursors = cursorData
                .Where(c => c.Driver is not null)
                .ToList();

            // These calls start without being awaited so the store reads overlap. The limits are
            // fixed: up to 100 audit entries and 20 recent memory items.
            var votesTask = _voteStore.GetAllAsync(request.FocusKey, cancellationToken);
            var auditCountTask = _auditStore.GetEntryCountAsync(request.FocusKey, cancellationToken);
            var auditEntriesTask = _auditStore.GetEntriesAsync(request.FocusKey, 100, cancellationToken);
            var heartbeatTask = _heartbeatStore.GetHeartbeatAsync(request.FocusKey, cancellationToken);
            var memoryTask = _memoryStore.GetRecentAsync(request.FocusKey, 20, cancellationToken);
            var memoryCountTask = _memoryStore.GetCountAsync(request.FocusKey, cancellationToken);

            // Keyed by AgentId, so each active agent's combined runs-and-events load can be
            // matched back to its agent after the wait.
            var inferenceTasksByAgent = new Dictionary<string, Task<(IReadOnlyList<InferenceRunSummary> Runs, IReadOnlyList<InferenceEventEntry> Events)>>();
            foreach (var cursor in activeCursors)
            {
                inferenceTasksByAgent[cursor.AgentId] = LoadInferenceForCursorAsync(
                    request.FocusKey, cursor.AgentId, cursor.Driver?.RunId, cancellationToken);
            }

            // One combined wait covers every read, including all inference loads; if any of them
            // fails, the wait throws and the outer catch returns status_error.
            await Task.WhenAll(votesTask, auditCountTask, auditEntriesTask, heartbeatTask, memoryTask, memoryCountTask,
                Task.WhenAll(inferenceTasksByAgent.Values)).ConfigureAwait(false);

            // These tasks have already completed, so awaiting them here only collects their
            // results. Vote values are cast to int for the response.
            var votes = (await votesTask.ConfigureAwait(false)).ToDictionary(kv => kv.Key, kv => (int)kv.Value);
            var auditCount = await auditCountTask.ConfigureAwait(false);
            var auditEntries = await auditEntriesTask.ConfigureAwait(false);
            var heartbeat = await heartbeatTask.ConfigureAwait(false);
            var memory = await memoryTask.ConfigureAwait(false);
            var memoryCount = await memoryCountTask.ConfigureAwait(false);

            // Both maps stay null when no cursor is active, and an agent with no runs or no events
            // is left out of the matching map, so no empty lists are returned.
            Dictionary<string, IReadOnlyList<InferenceEventEntry>>? inferenceEventsByAgent = null;
            Dictionary<string, IReadOnlyList<InferenceRunSummary>>? inferenceRunsByAgent = null;
            if (inferenceTasksByAgent.Count > 0)
            {
                inferenceEventsByAgent = new Dictionary<string, IReadOnlyList<InferenceEventEntry>>(inferenceTasksByAgent.Count);
                inferenceRunsByAgent = new Dictionary<string, IReadOnlyList<InferenceRunSummary>>(inferenceTasksByAgent.Count);
                foreach (var (agentId, task) in inferenceTasksByAgent)
                {
                    var (runs, events) = await task.ConfigureAwait(false);
                    if (runs.Count > 0)
                        inferenceRunsByAgent[agentId] = runs;
                    if (events.Count > 0)
                        inferenceEventsByAgent[agentId] = events;
                }
            }

            List<FocusAuditEntry> allEntries;
            List<FocusCursorData> allCursors;

            if (request.Since.HasValue)
            {
                var since = request.Since.Value;
                // The comparison is strict, so an entry stamped exactly at Since is excluded. Only
                // the fetched entries (at most 100) are filtered, while auditCount stays the
                // store's full count.
                allEntries = auditEntries.Where(a => a.Timestamp > since).ToList();
                // A new cursor object is built for each entry, so narrowing Findings leaves
                // cursorData as loaded; a null Findings becomes an empty list.
                allCursors = cursorData.Select(c => new FocusCursorData
                {
                    AgentId = c.AgentId,
                    ModelTier = c.ModelTier,
                    Expertise = c.Expertise,
                    ClaimedTasks = c.ClaimedTasks,
                    Position = c.Position,
                    Findings = c.Findings?.Where(f => f.CreatedAt > since).ToList() ?? [],
                    BoundaryMarkers = c.BoundaryMarkers,
                    CreatedAt = c.CreatedAt,
                    LastHeartbeat = c.LastHeartbeat,
                    Status = c.Status,
                    DriverType = c.DriverType,
                    Driver = c.Driver,
                }).ToList();

                // Example: with Since at 10:00, a task claimed at 09:00 and completed at 10:30
                // counts once, while a task claimed at 09:00 and never completed does not count.
                var changedTasks = focus.TaskList?.Tasks?.Count(t => t.ClaimedAt > since || t.CompletedAt > since) ?? 0;
                var filteredFindingsCount = allCursors.Sum(c => c.Findings?.Count ?? 0);

                // InboxChanged only compares the focus's UpdatedAt against Since, so any later
                // update to the focus record sets it.
                var deltaSummary = new
                {
                    Since = since,
                    NewFindingsCount = filteredFindingsCount,
                    NewAuditEntriesCount = allEntries.Count,
                    ChangedTasksCount = changedTasks,
                    InboxChanged = focus.UpdatedAt > since
                };

                // The elapsed time covers everything from the focus read through filtering, and is
                // reported in the response.
                sw.Stop();

                // Memory and its count are passed as null when zero, and the status string is
                // "committed" only when CommittedAt has a value.
                return Result<FocusStatusResponse>.Success(new FocusStatusResponse(
                    request.FocusKey,
                    focus.Mode,
                    focus.SceneSetterId,
                    focus.TempLeaderId,
                    focus.TaskList,
                    allCursors,
                    votes,
                    auditCount,
                    allEntries,
                    heartbeat,
                    focus.QuorumStatus,
                    focus.HandoffSummary,
                    sw.ElapsedMilliseconds,
                    inferenceEventsByAgent,
                    inferenceRunsByAgent,
                    memory.Count > 0 ? memory : null,
                    memoryCount > 0 ? memoryCount : null,
                    focus.CommittedAt.HasValue ? "committed" : null,
                    focus.ParentSnapshotId,
                    deltaSummary));
            }

            // Without Since, the full cursor and audit lists are returned as loaded, and the delta
            // summary is null.
            sw.Stop();

            return Result<FocusStatusResponse>.Success(new FocusStatusResponse(
                request.FocusKey,
                focus.Mode,
                focus.SceneSetterId,
                focus.TempLeaderId,
                focus.TaskList,
                cursorData,
                votes,
                auditCount,
                auditEntries,
                heartbeat,
                focus.QuorumStatus,
                focus.HandoffSummary,
                sw.ElapsedMilliseconds,
                inferenceEventsByAgent,
                inferenceRunsByAgent,
                memory.Count > 0 ? memory : null,
                memoryCount > 0 ? memoryCount : null,
                focus.CommittedAt.HasValue ? "committed" : null,
                focus.ParentSnapshotId,
                null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "focus_status failed for {FocusKey}", request.FocusKey);
            // The returned message is the sanitized form of the exception, while the full
            // exception goes only to the log.
            return Result<FocusStatusResponse>.Failure(new Error("status_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// Starts the runs query (limit 20) first so it runs while events load. Events come from the
    /// driver's latest run (up to 200); if there is no run id, or that run has no events, up to 50
    /// recent events are loaded instead. Example: latestRunId set but that run has 0 events, so the
    /// recent query supplies them.
    /// </summary>
    private async Task<(IReadOnlyList<InferenceRunSummary> Runs, IReadOnlyList<InferenceEventEntry> Events)> LoadInferenceForCursorAsync(
        string focusKey, string agentId, string? latestRunId, CancellationToken ct)
    {
        var runsTask = _inferenceStore.GetRunsAsync(focusKey, agentId, 20, ct);
        IReadOnlyList<InferenceEventEntry> events = Array.Empty<InferenceEventEntry>();
        if (!string.IsNullOrEmpty(latestRunId))
        {
            events = await _inferenceStore.GetRunEventsAsync(focusKey, agentId, latestRunId, 200, ct).ConfigureAwait(false);
        }
        if (events.Count == 0)
        {
            events = await _inferenceStore.GetRecentAsync(focusKey, agentId, 50, ct).ConfigureAwait(false);
        }
        return (await runsTask.ConfigureAwait(false), events);
    }
}
