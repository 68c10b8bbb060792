/*
 * Stages a focus: it validates input, parses the task JSON, and then, under the per-focus lock,
 * loads the focus or creates one, applies Stage with the text, scene-setter and tasks, and saves
 * it. After the save it routes a focus_staged event when a gateway exists and appends an audit
 * entry. It invites the listed agents when both a list and an agent registry are present. The
 * response carries the mode, the task count and the invite count.
 */
using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using DomainEvents = ValraVan.Domain.Events;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class FocusStageCommandHandler
{
    /// <summary>
    /// Stages the focus for exploration: creates it when missing, records the scene-setter and the
    /// task list, then invites the listed agents.
    /// </summary>
    public async Task<Result<FocusStageResponse>> HandleAsync(FocusStageRequest request, CancellationToken cancellationToken = default)
    {
        if (!FocusKeyValidator.IsValid(request.FocusKey))
            return Result<FocusStageResponse>.Failure(new Error("invalid_input", FocusKeyValidator.ErrorMessage));
        if (string.IsNullOrWhiteSpace(request.AgentId))
            return Result<FocusStageResponse>.Failure(new Error("invalid_input", "AgentId is required"));

        List<DomainEvents.FocusTaskSnapshot> tasks;
        try
        {
            // Task JSON is parsed before the lock, so malformed input fails fast as invalid_input.
            tasks = ParseTasks(request.Tasks);
        }
        catch (JsonException ex)
        {
            return Result<FocusStageResponse>.Failure(new Error("invalid_input", $"Invalid tasks JSON: {ex.Message}"));
        }

        var sw = Stopwatch.StartNew();
        try
        {
            await using var focusLock = _lockManager is null
                ? null
                : await _lockManager.TryAcquireAsync($"focus:{request.FocusKey}", TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

            // A missing focus is created in memory and only persisted by the save below, after
            // Stage. The tenant comes from the HTTP user only when an HTTP context accessor, a
            // user and an identity service are all present; otherwise it is null.
            var focus = await _focusRepository.LoadAsync(request.FocusKey, cancellationToken).ConfigureAwait(false)
                ?? Domain.Aggregates.Focus.Create(request.FocusKey, request.FocusText, request.AgentId,
                    _http?.HttpContext?.User is { } user ? _identity?.GetTenantId(user) : null);
            // Stage runs on an existing focus too, so staging an existing key again goes through
            // the same call.
            focus.Stage(request.FocusText, request.AgentId, tasks);
            await _focusRepository.SaveAsync(focus, cancellationToken).ConfigureAwait(false);

            if (_realtimeGateway is not null)
            {
                await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                    "focus_staged", request.FocusKey, new { request.AgentId, TaskCount = tasks.Count }), cancellationToken).ConfigureAwait(false);
            }

            await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
            {
                AgentId = request.AgentId,
                Action = "focus_staged",
                Details = $"Staged with {tasks.Count} tasks"
            }, cancellationToken).ConfigureAwait(false);

            // The count is zero when there is no invite list or no agent registry. Invitations go
            // out only after the focus is saved.
            var invited = !string.IsNullOrWhiteSpace(request.InviteAgents) && _agentRegistry is not null
                ? await ProcessAgentInvitationsAsync(request.FocusKey, request.AgentId, request.InviteAgents, cancellationToken).ConfigureAwait(false)
                : 0;

            sw.Stop();
            return Result<FocusStageResponse>.Success(new FocusStageResponse(
                request.FocusKey, focus.Mode.ToString(), tasks.Count, invited, sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "focus_stage failed for {FocusKey}", request.FocusKey);
            return Result<FocusStageResponse>.Failure(new Error("stage_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// Reads <c>[{description, expertise?, id?, phase?}]</c>; a task without an id gets
    /// "task-N" by its position (1-based). Blank input gives no tasks.
    /// </summary>
    internal static List<DomainEvents.FocusTaskSnapshot> ParseTasks(string? tasksJson)
    {
        if (string.IsNullOrWhiteSpace(tasksJson))
            return new List<DomainEvents.FocusTaskSnapshot>();

        // A JSON null literal gives an empty list rather than null. Example:
        // [{description:a},{id:x,description:b},{description:c}] yields the ids task-1, x and
        // task-3, since the number is the position in the whole array.
        var parsed = JsonSerializer.Deserialize<List<FocusTaskData>>(tasksJson, SafeJson.CamelCase) ?? new List<FocusTaskData>();
        return parsed.Select((t, i) => new DomainEvents.FocusTaskSnapshot
        {
            Id = string.IsNullOrWhiteSpace(t.Id) ? $"task-{i + 1}" : t.Id,
            Description = t.Description,
            Expertise = t.Expertise,
            Phase = t.Phase
        }).ToList();
    }
}
