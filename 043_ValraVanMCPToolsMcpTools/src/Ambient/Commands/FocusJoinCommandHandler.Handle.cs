using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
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

            var tier = Enum.TryParse<ModelTier>(request.ModelTier, true, out var t) ? t : ModelTier.Sonnet;
            focus.JoinCursor(request.AgentId, tier, request.Expertise,
                driverType: driver is null ? "manual" : "agent",
                providerId: driver?.ProviderId, instruction: driver?.Instruction,
                maxToolCalls: driver?.MaxToolCalls ?? 50, timeoutMs: driver?.TimeoutMs ?? 300_000,
                toolAllowlist: driver?.ToolAllowlist, triggeredBy: driver?.TriggeredBy ?? request.RequesterUserId);

            if (!string.IsNullOrWhiteSpace(request.TaskId))
            {
                try
                {
                    focus.ClaimTask(request.TaskId, request.AgentId);
                }
                catch (InvalidOperationException ex)
                {
                    return Result<FocusJoinResponse>.Failure(new Error("conflict", ex.Message));
                }
            }

            await _focusRepository.SaveAsync(focus, cancellationToken).ConfigureAwait(false);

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
