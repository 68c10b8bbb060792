/*
 * Joins an agent to a focus that is Exploring: it parses the optional driver JSON, takes the
 * per-focus lock, loads the focus and adds the agent's cursor (and any task claim) through
 * ApplyJoin. ApplyJoin runs once directly and is then handed to ConcurrencyRetry with the
 * repository's load and save, so a lost write race reapplies it to a fresh load. The cursor from
 * the last applied instance is then written as JSON to the cursor store, announced, audited and,
 * for agent drivers, spawned. The response lists the focus's available tasks.
 */
using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Resilience;
using ValraVan.Domain.Aggregates;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class FocusJoinCommandHandler
{
    /// <summary>
    /// Adds the agent's cursor to an exploring focus, optionally claiming a task at once, and
    /// spawns the agent when a driver config is given.
    /// </summary>
    public async Task<Result<FocusJoinResponse>> HandleAsync(FocusJoinRequest request, CancellationToken cancellationToken = default)
    {
        if (!FocusKeyValidator.IsValid(request.FocusKey))
            return Result<FocusJoinResponse>.Failure(new Error("invalid_input", FocusKeyValidator.ErrorMessage));
        if (string.IsNullOrWhiteSpace(request.AgentId))
            return Result<FocusJoinResponse>.Failure(new Error("invalid_input", "AgentId is required"));

        // A blank driver, or JSON that deserializes to null, leaves the cursor manual. A parse
        // error fails before any lock is taken.
        CursorDriverConfig? driver = null;
        if (!string.IsNullOrWhiteSpace(request.Driver))
        {
            try
            {
                driver = JsonSerializer.Deserialize<CursorDriverConfig>(request.Driver, SafeJson.CamelCase);
            }
            catch (JsonException ex)
            {
                return Result<FocusJoinResponse>.Failure(new Error("invalid_input", $"Invalid driver JSON: {ex.Message}"));
            }
        }

        var sw = Stopwatch.StartNew();
        try
        {
            await using var focusLock = _lockManager is null
                ? null
                : await _lockManager.TryAcquireAsync($"focus:{request.FocusKey}", TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

            var focus = await _focusRepository.LoadAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);
            if (focus is null)
                return Result<FocusJoinResponse>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
            if (focus.Mode != FocusMode.Exploring)
                return Result<FocusJoinResponse>.Failure(new Error("invalid_state", $"Focus '{request.FocusKey}' is {focus.Mode}, not Exploring"));

            // The parse is case-insensitive; a missing or unrecognized tier falls back to Sonnet.
            var tier = Enum.TryParse<ModelTier>(request.ModelTier, true, out var t) ? t : ModelTier.Sonnet;
            // The join and its claim are applied again to a fresh load when another writer wins the
            // race for the focus: another join, or an agent on it. Each lost round is such a win, so,
            // as for complete_cursor, the rounds are bounded by the agents on the freshest load: two
            // for each (its join and its completion). The instance saved last is the one read below.
            var rounds = 0;
            bool ApplyJoin(Focus joined)
            {
                // Missing driver fields fall back to 50 tool calls, 300,000 ms (five minutes) and
                // the requesting user as trigger.
                joined.JoinCursor(request.AgentId, tier, request.Expertise,
                    driverType: driver is null ? "manual" : "agent",
                    providerId: driver?.ProviderId, instruction: driver?.Instruction,
                    maxToolCalls: driver?.MaxToolCalls ?? 50, timeoutMs: driver?.TimeoutMs ?? 300_000,
                    toolAllowlist: driver?.ToolAllowlist, triggeredBy: driver?.TriggeredBy ?? request.RequesterUserId);
                if (!string.IsNullOrWhiteSpace(request.TaskId))
                    joined.ClaimTask(request.TaskId, request.AgentId);
                // Rebinds the captured focus variable, so after the retries it holds the last
                // instance the join was applied to.
                focus = joined;
                // Counts every application, the first direct one included. It returns true only
                // while rounds stays at or below DefaultMaxAttempts + 2 × the cursors on the
                // instance just joined. Example: with 3 cursors, true lasts up to round
                // DefaultMaxAttempts + 6.
                return ++rounds <= ConcurrencyRetry.DefaultMaxAttempts + 2 * joined.Cursors.Count;
            }

            try
            {
                // The first application runs outside the retry so that a domain refusal (an
                // InvalidOperationException from JoinCursor or ClaimTask) reports conflict with
                // its message instead of join_error.
                ApplyJoin(focus);
            }
            catch (InvalidOperationException ex)
            {
                return Result<FocusJoinResponse>.Failure(new Error("conflict", ex.Message));
            }

            // maxAttempts is int.MaxValue, which leaves ApplyJoin's return value as the bound. A
            // false result maps to join_error.
            if (!await ConcurrencyRetry.ExecuteAsync(
                    focus,
                    c => _focusRepository.LoadAsync(request.FocusKey, c),
                    ApplyJoin,
                    (f, c) => _focusRepository.SaveAsync(f, c),
                    cancellationToken,
                    maxAttempts: int.MaxValue,
                    logger: _logger,
                    subject: $"Focus {request.FocusKey} join of {request.AgentId}").ConfigureAwait(false))
                return Result<FocusJoinResponse>.Failure(new Error("join_error", $"Focus '{request.FocusKey}' is gone or kept changing"));

            // Reads the cursor from the last applied instance. The JSON copy goes to the cursor
            // store, which is kept apart from the focus aggregate.
            var cursor = MapToCursorDto(focus.Cursors[request.AgentId]);
            await _cursorStore.SetCursorJsonAsync(request.FocusKey, request.AgentId,
                JsonSerializer.Serialize(cursor, SafeJson.CamelCase), cancellationToken).ConfigureAwait(false);

            if (_realtimeGateway is not null)
            {
                await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                    "cursor_joined", request.FocusKey, new { request.AgentId, cursor.ModelTier, cursor.DriverType }), cancellationToken).ConfigureAwait(false);
            }

            await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
            {
                AgentId = request.AgentId,
                Action = "cursor_joined",
                Details = $"Joined as {cursor.ModelTier} ({cursor.DriverType})"
            }, cancellationToken).ConfigureAwait(false);

            // Spawning happens only after the save, event and audit, and only for agent-driven
            // cursors when a spawn manager is registered.
            if (cursor.DriverType == "agent" && _agentSpawnManager is not null)
                await _agentSpawnManager.SpawnAgentAsync(request.FocusKey, cursor, cancellationToken).ConfigureAwait(false);

            sw.Stop();
            return Result<FocusJoinResponse>.Success(new FocusJoinResponse(
                request.FocusKey, request.AgentId, cursor, BuildAvailableTaskDtos(focus), sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "focus_join failed for {FocusKey}", request.FocusKey);
            return Result<FocusJoinResponse>.Failure(new Error("join_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }
}
