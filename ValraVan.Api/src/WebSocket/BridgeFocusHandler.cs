using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Bridge;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Handles focus-related bridge operations: focus_join and cursor auto-agent resolution.
/// </summary>
internal sealed class BridgeFocusHandler
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IAgentRegistry _agentRegistry;
    private readonly IBridgeFocusMappingStore _mappingStore;
    private readonly ILogger _logger;

    public BridgeFocusHandler(
        IServiceProvider serviceProvider,
        IAgentRegistry agentRegistry,
        IBridgeFocusMappingStore mappingStore,
        ILogger logger)
    {
        _serviceProvider = serviceProvider;
        _agentRegistry = agentRegistry;
        _mappingStore = mappingStore;
        _logger = logger;
    }

    // ====================================================================
    // FOCUS JOIN
    // ====================================================================

    public async Task HandleFocusJoinAsync(BridgeConnection connection, JsonElement root)
    {
        string? focusKey = root.TryGetProperty("focusKey", out var fk) ? fk.GetString() : null;
        string? agentName = root.TryGetProperty("agentName", out var an) ? an.GetString() : null;

        // Targeted focus_join requires an explicit non-null focusKey. The
        // per-user default focus is reserved and not joinable through this
        // inbound bridge ACTION — an inbound agent invitation is meant to
        // reach a real, shared focus, never someone's private default.
        // Null/empty here is refused outright rather than synthesising a
        // phantom "" cursor row.
        if (string.IsNullOrEmpty(focusKey))
        {
            _logger.LogWarning(
                "focus_join with null/empty focusKey from bridge {BridgeId} — default focus has no joinable surface (spec §8.3)",
                connection.Id);
            await SendFocusErrorAsync(
                connection,
                "focus_join",
                "Action 'focus_join' requires an explicit focusKey. The default focus does not support this operation — it is per-user-private and has no joinable surface (spec §8.3).");
            return;
        }
        if (ReservedFocusSlugs.IsReserved(focusKey))
        {
            _logger.LogWarning(
                "focus_join with reserved focusKey '{FocusKey}' from bridge {BridgeId} — reserved namespace has no joinable surface (spec §8.3)",
                focusKey, connection.Id);
            await SendFocusErrorAsync(
                connection,
                "focus_join",
                $"Action 'focus_join' cannot target the reserved focus namespace (e.g. '_default'). The default focus is per-user-private and has no joinable surface (spec §8.3).");
            return;
        }
        // Unlike the two checks above, a key in the wrong format or a missing agentName is only
        // logged, and no focus_error frame is sent back to the bridge.
        if (!FocusKeyValidator.IsValid(focusKey) || string.IsNullOrEmpty(agentName))
        {
            _logger.LogWarning("focus_join missing/invalid focusKey or agentName from bridge {BridgeId}", connection.Id);
            return;
        }

        // Resolve agent name to ID
        var agentId = BridgeAgentHandler.ResolveAgentId(connection, agentName);
        if (string.IsNullOrEmpty(agentId))
        {
            _logger.LogWarning("Unknown agent name '{AgentName}' from bridge {BridgeId}", agentName, connection.Id);
            return;
        }

        _logger.LogInformation(
            "Bridge {BridgeId} requesting focus_join for agent {AgentId} on {FocusKey}",
            connection.Id, agentId, focusKey);

        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IFocusJoinCommandHandler>();

        // Get the Root text preview for the driver config
        var focusStore = scope.ServiceProvider.GetRequiredService<IFocusCoherenceStore>();
        // The focus text is used only as the cursor instruction. If the JSON is missing or cannot
        // be parsed, the join still goes ahead with the default preview text.
        var focusJson = await focusStore.GetFocusJsonAsync(focusKey);
        var focusPreview = "Dispatched via bridge invite";
        if (!string.IsNullOrEmpty(focusJson))
        {
            try
            {
                using var doc = SafeJson.Parse(focusJson);
                if (doc.RootElement.TryGetProperty("focusText", out var ft))
                    focusPreview = ft.GetString() ?? focusPreview;
            }
            catch { /* use default preview */ }
        }

        // Force driver to 'cursor' so inbound agents dispatched via any bridge
        // automatically adopt the cursor strategy regardless of the default driver.
        var cursorConfig = new CursorDriverConfig { ProviderId = "bridge", Instruction = focusPreview };

        var request = new FocusJoinRequest(
            FocusKey: focusKey,
            AgentId: agentId,
            ModelTier: "Sonnet",
            Driver: JsonSerializer.Serialize(cursorConfig, SafeJson.CamelCase),
            RequesterUserId: connection.UserId
        );

        var result = await handler.HandleAsync(request);

        if (result.IsSuccess)
        {
            _logger.LogInformation(
                "Agent {AgentId} joined focus {FocusKey} with driver cursor (bridge invite)",
                agentId, focusKey);
        }
        else
        {
            _logger.LogWarning(
                "Agent {AgentId} failed to join focus {FocusKey}: {Error}",
                agentId, focusKey, result.Error);
        }
    }

    private static async Task SendFocusErrorAsync(
        BridgeConnection connection,
        string action,
        string message)
    {
        var frame = JsonSerializer.Serialize(new { type = "focus_error", action, message });
        var buffer = Encoding.UTF8.GetBytes(frame);
        // Sends on one WebSocket must not overlap. The connection's SendLock keeps this error
        // frame from interleaving with other frames sent on the same socket.
        await connection.SendLock.WaitAsync();
        try
        {
            await connection.WebSocket.SendAsync(
                new ArraySegment<byte>(buffer),
                WebSocketMessageType.Text,
                endOfMessage: true,
                CancellationToken.None);
        }
        finally
        {
            connection.SendLock.Release();
        }
    }

    // ====================================================================
    // CURSOR AUTO-AGENT RESOLUTION
    // ====================================================================

    /// <summary>
    /// Resolves the auto-agent cursor key for a physical agent by cross-referencing
    /// taskId (stable across reconnects) with the cursor store, falling back
    /// to the agent's current task assignment if taskId is unavailable.
    /// </summary>
    public async Task<string?> ResolveAutoAgentCursorIdAsync(
        string physicalAgentId, string focusKey, IFocusCursorStore cursorStore,
        string? taskId = null)
    {
        // 0. Check cached mapping first (avoids repeated cursor scans)
        string? cachedCursorId = null;
        // The cache is checked before taskId is looked at, so once an agent has been mapped to a
        // cursor, a different taskId will not remap it. The entry has to be cleared first, for
        // example on disconnect.
        cachedCursorId = await _mappingStore.GetAsync(physicalAgentId, focusKey);
        if (cachedCursorId != null) return cachedCursorId;

        try
        {
            // 1. Extract runId from taskId: "driver-{runId}" → runId
            string? runId = null;
            // A taskId supplied by the caller takes priority over the registry. The "driver-"
            // prefix is compared ordinally and is removed to get the runId, so "driver-abc" gives
            // "abc".
            if (!string.IsNullOrEmpty(taskId) && taskId.StartsWith("driver-", StringComparison.Ordinal))
                runId = taskId.Substring("driver-".Length);

            // 2. Fallback: extract runId from the agent's current task assignment
            if (runId == null)
            {
                var agent = await _agentRegistry.GetAsync(physicalAgentId);
                // Only the first task on this focus with a "driver-" prefix is used. Without one,
                // runId stays null and the method returns null without scanning cursors.
                var driverTask = agent?.CurrentTasks?.FirstOrDefault(t =>
                    t.FocusKey == focusKey && t.TaskId.StartsWith("driver-", StringComparison.Ordinal));
                if (driverTask != null)
                    runId = driverTask.TaskId.Substring("driver-".Length);
            }

            if (runId != null)
            {
                var cursors = await cursorStore.GetAllCursorsAsync(focusKey);

                // Track pending-dispatch cursor (no RunId yet) as fallback
                string? pendingCursorId = null;

                foreach (var (agentKey, json) in cursors)
                {
                    var cursor = JsonSerializer.Deserialize<FocusCursorData>(json, SafeJson.CamelCase);
                    if (cursor?.DriverType != "agent" || cursor.Driver == null) continue;

                    // Fast path: RunId matches dispatched taskId
                    if (cursor.Driver.RunId == runId)
                    {
                        await _mappingStore.SetAsync(physicalAgentId, focusKey, agentKey);
                        _logger.LogInformation(
                            "Mapped physical agent {PhysicalAgent} → auto-agent cursor {AutoAgent} on {FocusKey} (runId={RunId})",
                            physicalAgentId, agentKey, focusKey, runId);
                        return agentKey;
                    }

                    // Track pending-dispatch cursor (RunId not yet set — activation raced)
                    if (cursor.Status == "Active" && string.IsNullOrEmpty(cursor.Driver.RunId))
                    {
                        if (pendingCursorId != null)
                            _logger.LogWarning(
                                "Multiple pending-dispatch cursors on {FocusKey}: {First} and {Second}. May mis-route if taskId is unavailable.",
                                focusKey, pendingCursorId, agentKey);
                        pendingCursorId = agentKey;
                    }
                }

                // 3. Fallback: no RunId match — but a pending-dispatch cursor exists
                if (pendingCursorId != null)
                {
                    await _mappingStore.SetAsync(physicalAgentId, focusKey, pendingCursorId);
                    _logger.LogInformation(
                        "Mapped physical agent {PhysicalAgent} → pending-dispatch cursor {AutoAgent} on {FocusKey} (RunId not yet set)",
                        physicalAgentId, pendingCursorId, focusKey);
                    return pendingCursorId;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Auto-agent cursor lookup failed for {AgentId} on {FocusKey}", physicalAgentId, focusKey);
            return null;
        }
    }

    // ====================================================================
    // CURSOR COMPLETION
    // ====================================================================

    /// <summary>
    /// Completes the auto-agent cursor for a terminal driver run (completed or error).
    /// Idempotent — no-op if no matching cursor found.
    /// </summary>
    public async Task CompleteAutoAgentCursorAsync(
        IServiceProvider sp, string focusKey, string runId,
        string status, string? synthesis, string? error, int toolCallCount)
    {
        try
        {
            var cursorStore = sp.GetRequiredService<IFocusCursorStore>();
            var cursors = await cursorStore.GetAllCursorsAsync(focusKey);

            // Find cursor with matching RunId
            foreach (var (cursorAgentId, json) in cursors)
            {
                var cursor = JsonSerializer.Deserialize<FocusCursorData>(json, SafeJson.CamelCase);
                if (cursor?.Driver == null) continue;
                // Driver type is not checked, so any cursor whose RunId matches is completed. Only
                // the first match is completed, and a second call after that finds nothing left to
                // do.
                if (cursor.Driver.RunId != runId) continue;

                // Found the cursor — complete it
                var handler = sp.GetRequiredService<ICursorUpdateCommandHandler>();
                // Any status other than exactly "completed" is recorded as an error. A null error
                // becomes "Unknown error" so the failed state still carries a message.
                var request = new CursorUpdateRequest(
                    FocusKey: focusKey,
                    Op: "complete_cursor",
                    AgentId: cursorAgentId,
                    Synthesis: synthesis,
                    CompletionError: status == "completed" ? null : (error ?? "Unknown error"),
                    ToolCallCount: toolCallCount);

                await handler.HandleAsync(request);
                _logger.LogInformation(
                    "Completed auto-agent cursor {AgentId} (runId={RunId}) in focus {FocusKey}",
                    cursorAgentId, runId, focusKey);
                return;
            }

            _logger.LogDebug(
                "No auto-agent cursor found with runId={RunId} in focus {FocusKey}", runId, focusKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to complete auto-agent cursor for runId={RunId} in focus {FocusKey}", runId, focusKey);
        }
    }

    /// <summary>
    /// Completes orphan manual (non-agent) cursors that have accumulated findings
    /// but were never explicitly completed. This happens when an agent connects to
    /// the WebSocket while another agent is actively running on the same focus —
    /// the orchestrator sees a "busy" agent and doesn't auto-dispatch, so the new
    /// connection becomes a manual cursor that sits forever with Synthesis=NULL.
    ///
    /// For each such orphan cursor:
    /// 1. Closes its findings as a synthesis summary
    /// 2. Marks the cursor as Completed
    /// 3. Marks any stale "Active" runs with 0 tool calls as Superseded
    /// </summary>
    public async Task CompleteOrphanManualCursorsAsync(IServiceProvider sp, string focusKey)
    {
        try
        {
            var cursorStore = sp.GetRequiredService<IFocusCursorStore>();
            var cursors = await cursorStore.GetAllCursorsAsync(focusKey);

            var parsedCursors = cursors
                .Select(kv => (AgentId: kv.Key, Cursor: JsonSerializer.Deserialize<FocusCursorData>(kv.Value, SafeJson.CamelCase)))
                .Where(x => x.Cursor is not null)
                .ToList();

            // Find cursors running via bridge auto-driver (externally dispatched) — these should NOT be closed
            var hasBridgeActive = false;
            var orphans = new List<(string AgentId, FocusCursorData Cursor)>();
            foreach (var (AgentId, Cursor) in parsedCursors)
            {
                // Bridge-dispatched agents remain Active — don't treat them as orphans
                if (Cursor!.Status == "Active" && Cursor.DriverType == "agent" && Cursor.Driver?.ProviderId == "bridge")
                {
                    hasBridgeActive = true; continue;
                }
                // Only Active cursors whose driver type is null or "manual" count as orphans.
                // Agent cursors from other providers are neither closed here nor allowed to block
                // closing.
                if (Cursor.Status == "Active" && (Cursor.DriverType is null or "manual"))
                    orphans.Add((AgentId, Cursor));
            }

            // If any bridge-dispatched agent cursor is Active on this focus, no manual cursor is
            // closed in this pass. The manual cursors stay Active until a later call finds no such
            // bridge cursor.
            if (!hasBridgeActive && orphans.Count > 0)
            {
                var handler = sp.GetRequiredService<ICursorUpdateCommandHandler>();
                foreach (var (agentId, orphan) in orphans)
                {
                    // The findings are joined with blank lines, and a finding without content
                    // falls back to its Id. With no findings the synthesis stays null, yet the
                    // cursor is still completed.
                    var findingsSummary = orphan.Findings?.Count > 0
                        ? string.Join("\n\n", orphan.Findings.Select(f => f.Content ?? f.Id))
                        : null;

                    var request = new CursorUpdateRequest(
                        FocusKey: focusKey,
                        Op: "complete_cursor",
                        AgentId: agentId,
                        Synthesis: findingsSummary);

                    await handler.HandleAsync(request);
                    _logger.LogInformation(
                        "Completed orphan manual cursor {AgentId} on focus {FocusKey} (findings={FindingCount})",
                        agentId, focusKey, orphan.Findings?.Count ?? 0);
                }
            }

            // Mark stale runs for completed/error cursors as Superseded
            var inferenceStore = sp.GetRequiredService<IFocusInferenceStore>();
            // This pass runs whether or not any orphans were closed. It reads the snapshot taken
            // before the completions above, so a cursor closed in this same call is not seen here
            // as Completed.
            foreach (var (agentId, cursor) in parsedCursors)
            {
                if (cursor!.Status != "Completed" && cursor.Status != "Error") continue;
                // A cursor with no RunId has no current run to protect, so its runs are left as
                // they are.
                if (cursor.Driver?.RunId is null) continue;

                var runs = await inferenceStore.GetRunsAsync(focusKey, agentId);
                if (runs is null) continue;

                foreach (var run in runs)
                {
                    // Only Active runs with zero tool calls that are not the cursor's own run are
                    // superseded. A run that made any tool call is kept, and so is the run the
                    // cursor still points at.
                    if (run.Status == "Active" && run.ToolCallCount == 0 && run.RunId != cursor.Driver.RunId)
                    {
                        run.Status = "Superseded";
                        run.CompletedAt = DateTime.UtcNow;
                        await inferenceStore.SaveRunAsync(focusKey, agentId, run);
                        _logger.LogInformation(
                            "Marked stale run {RunId} as Superseded for {AgentId} on {FocusKey}",
                            run.RunId, agentId, focusKey);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean up orphan cursors/runs on focus {FocusKey}", focusKey);
        }
    }

    // ====================================================================
    // MANUAL DISPATCH HELPERS
    // ====================================================================

    /// <summary>Returns the cached autoAgentId for a physical agent on a focus, or null.</summary>
    public async Task<string?> GetCachedMappingAsync(string mappingKey)
    {
        // The mapping key is split at the first ':'. Everything before it is the agent id and the
        // rest is the focus key, so "a1:team:x" gives "a1" and "team:x". A key with no ':' or with
        // ':' as its first character returns null.
        var agentIdSepIdx = mappingKey.IndexOf(':');
        if (agentIdSepIdx <= 0) return null;
        return await _mappingStore.GetAsync(mappingKey[..agentIdSepIdx], mappingKey[(agentIdSepIdx + 1)..]);
    }

    /// <summary>Removes a cached cursor mapping.</summary>
    public async Task ClearMappingAsync(string mappingKey)
    {
        var sepIdx = mappingKey.IndexOf(':');
        // As in the lookup above, a key without a usable separator is ignored and nothing is
        // removed.
        if (sepIdx <= 0) return;
        await _mappingStore.RemoveAsync(
            mappingKey[..sepIdx],
            mappingKey[(sepIdx + 1)..]);
    }

    /// <summary>Sweeps orphaned cursor mappings against known live agents.</summary>
    public async Task SweepOrphanedMappingsAsync(
        HashSet<string> activeAgentIds)
    {
        var swept = await _mappingStore.SweepOrphansAsync(activeAgentIds);
        if (swept > 0)
            _logger.LogDebug("Swept {Count} orphaned cursor mappings", swept);
    }

    /// <summary>
    /// Cleans up cursor state for a disconnected bridge agent: clears the RunId
    /// from the cursor driver so the cursor is no longer associated with a dead
    /// inference run. The cursor remains Active, ready for fresh re-dispatch when
    /// the agent reconnects.
    /// </summary>
    public async Task CleanupDisconnectedAgentAsync(string agentId)
    {
        // Remove all cached mappings for this agent
        var removed = await _mappingStore.RemoveByAgentAsync(agentId);
        // The mappings have already been removed before any cursor is reset. If a reset fails, the
        // cursor keeps its RunId, but no mapping points to it any more.
        foreach (var (focusKey, autoAgentId) in removed)
        {
            try
            {
                // Each focus gets its own scope, so a failure on one cursor is logged and does not
                // stop the reset of the others.
                using var resetScope = _serviceProvider.CreateScope();
                var cursorStore = resetScope.ServiceProvider.GetRequiredService<IFocusCursorStore>();
                var json = await cursorStore.GetCursorJsonAsync(focusKey, autoAgentId);
                if (json is null) continue;

                var cursor = JsonSerializer.Deserialize<FocusCursorData>(json, SafeJson.CamelCase);
                // Cursors that are Completed or Error are left untouched. Only Active cursors lose
                // their run pointer.
                if (cursor is null || cursor.Status != "Active") continue;

                // Clear only the RunId — purely ephemeral pointer to a dead inference run.
                // The cursor stays Active (alive), ready for fresh re-dispatch on reconnect.
                if (!string.IsNullOrEmpty(cursor.Driver?.RunId))
                {
                    cursor.Driver.RunId = null;
                    // The driver error is cleared together with the RunId, so the next dispatch
                    // starts without the error from the dead run.
                    cursor.Driver.Error = null;
                    var serialized = JsonSerializer.Serialize(cursor, SafeJson.CamelCase);
                    await cursorStore.SetCursorJsonAsync(focusKey, autoAgentId, serialized);

                    var auditStore = resetScope.ServiceProvider.GetRequiredService<IFocusAuditStore>();
                    await auditStore.AppendAsync(focusKey, new FocusAuditEntry
                    {
                        AgentId = autoAgentId,
                        Action = "cursor_reset_bridge_disconnect",
                        Details = $"Physical agent {agentId} disconnected — cleared RunId for immediate re-dispatch",
                    });
                    _logger.LogInformation(
                        "Reset auto-agent cursor {AutoAgent} on {FocusKey} — physical agent {Physical} disconnected",
                        autoAgentId, focusKey, agentId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to reset cursor for {AutoAgent} on bridge disconnect", autoAgentId);
            }
        }
    }
}
