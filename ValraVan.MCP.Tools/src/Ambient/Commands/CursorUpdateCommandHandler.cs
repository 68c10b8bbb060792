/*
 * Validates a cursor update request, sends it to one handler chosen by its op, and wraps that
 * handler's message and elapsed milliseconds in a response. Most handlers follow the same
 * sequence: load the Focus aggregate from the repository, call one domain method, save, then
 * optionally route a realtime event and append an audit entry. Heartbeat, cancel, complete_cursor
 * and reset_cursor also read the per-cursor record through FocusDataAccessor. Heartbeat touches
 * nothing else. Vote scores come from the vote store, and the matching aggregate vote is
 * best-effort. Claiming and completing a task run under an optional per-task lock. complete_cursor
 * finishes its claimed tasks and then retries the aggregate save when it loses a race.
 */
using System.Diagnostics;
using ValraVan.Coordination;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Resilience;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using Dispatch.IO;
using ValraVan.MCP.Tools.Telemetry;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using DomainEvents = ValraVan.Domain.Events;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Multiplexes cursor lifecycle operations: finding, vote, boundary, claim_task, complete_task, heartbeat, cancel, complete_cursor, reset_cursor, add_tasks.
/// </summary>
public class CursorUpdateCommandHandler : ICursorUpdateCommandHandler
{
    /// <summary>
    /// Every op except heartbeat loads and saves the Focus aggregate through this repository.
    /// </summary>
    private readonly IFocusRepository _focusRepository;
    /// <summary>
    /// Reads and writes single cursor records without going through the aggregate. Used by
    /// heartbeat, cancel, complete_cursor and reset_cursor.
    /// </summary>
    private readonly FocusDataAccessor _dataAccessor;
    /// <summary>
    /// Only the vote op uses this store, and its returned score is the one reported to the caller.
    /// </summary>
    private readonly IFocusVoteStore _voteStore;
    private readonly IFocusCursorStore _cursorStore;
    private readonly IFocusAuditStore _auditStore;
    private readonly ILogger<CursorUpdateCommandHandler> _logger;
    /// <summary>
    /// Optional. When it is null, no realtime events are routed, and completing a task also skips
    /// the phase completion check that hangs off it.
    /// </summary>
    private readonly IGateway<FocusRealtimeEvent>? _realtimeGateway;
    /// <summary>
    /// Optional. When it is null, claim_task and complete_task run their core logic with no lock at
    /// all.
    /// </summary>
    private readonly IDistributedLockManager? _lockManager;

    /// <summary>
    /// Compared against Content.Length, so the limit counts UTF-16 characters, not bytes.
    /// </summary>
    private const int MaxFindingContentLength = 8192;

    /// <summary>
    /// The six required dependencies throw ArgumentNullException when null. The gateway and lock
    /// manager may stay null.
    /// </summary>
    public CursorUpdateCommandHandler(
        IFocusRepository focusRepository,
        FocusDataAccessor dataAccessor,
        IFocusVoteStore voteStore,
        IFocusCursorStore cursorStore,
        IFocusAuditStore auditStore,
        ILogger<CursorUpdateCommandHandler> logger,
        IGateway<FocusRealtimeEvent>? realtimeGateway = null,
        IDistributedLockManager? lockManager = null)
    {
        _focusRepository = focusRepository ?? throw new ArgumentNullException(nameof(focusRepository));
        _dataAccessor = dataAccessor ?? throw new ArgumentNullException(nameof(dataAccessor));
        _voteStore = voteStore ?? throw new ArgumentNullException(nameof(voteStore));
        _cursorStore = cursorStore ?? throw new ArgumentNullException(nameof(cursorStore));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _realtimeGateway = realtimeGateway;
        _lockManager = lockManager;
    }

    /// <summary>
    /// Every rejected input and every handler failure comes back as a failed Result, never as a
    /// thrown exception. The three checks run before any store is touched.
    /// </summary>
    public async Task<Result<CursorUpdateResponse>> HandleAsync(
        CursorUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        // This check comes first, so a malformed key never reaches a repository call or a lock
        // resource name.
        if (!FocusKeyValidator.IsValid(request.FocusKey))
        {
            return Result<CursorUpdateResponse>.Failure(new Error("invalid_input", "FocusKey must be 1-128 characters using only letters, digits, dashes, underscores, dots, or colons"));
        }

        // AgentId is required by every op, because each one acts on the caller's own cursor or
        // records the caller in the audit log.
        if (string.IsNullOrWhiteSpace(request.AgentId))
        {
            return Result<CursorUpdateResponse>.Failure(new Error("invalid_input", "AgentId is required"));
        }

        if (string.IsNullOrWhiteSpace(request.Op))
        {
            return Result<CursorUpdateResponse>.Failure(new Error("invalid_input", "Op is required (finding|vote|boundary|claim_task|complete_task|heartbeat|cancel)"));
        }

        // The elapsed time covers only the dispatched handler, not the validation above.
        var sw = Stopwatch.StartNew();
        try
        {
            // The op is matched after ToLowerInvariant, so "Claim_Task" and "claim_task" reach the
            // same handler. Any other text becomes an invalid_input failure that lists the
            // accepted ops.
            Result<string> opResult = request.Op.ToLowerInvariant() switch
            {
                "finding"       => await HandleFindingAsync(request, cancellationToken).ConfigureAwait(false),
                "vote"          => await HandleVoteAsync(request, cancellationToken).ConfigureAwait(false),
                "boundary"      => await HandleBoundaryAsync(request, cancellationToken).ConfigureAwait(false),
                "claim_task"    => await HandleClaimTaskAsync(request, cancellationToken).ConfigureAwait(false),
                "complete_task" => await HandleCompleteTaskAsync(request, cancellationToken).ConfigureAwait(false),
                "heartbeat"     => await HandleHeartbeatAsync(request, cancellationToken).ConfigureAwait(false),
                "cancel"        => await HandleCancelAsync(request, cancellationToken).ConfigureAwait(false),
                "complete_cursor" => await HandleCompleteCursorAsync(request, cancellationToken).ConfigureAwait(false),
                "reset_cursor"   => await HandleResetCursorAsync(request, cancellationToken).ConfigureAwait(false),
                "add_tasks"      => await HandleAddTasksAsync(request, cancellationToken).ConfigureAwait(false),
                _ => Result<string>.Failure(new Error("invalid_input", $"Unknown op '{request.Op}'. Use: finding|vote|boundary|claim_task|complete_task|complete_cursor|reset_cursor|add_tasks|heartbeat|cancel")),
            };

            // A handler failure is passed through unchanged, and no elapsed time is reported for
            // it.
            if (opResult.IsFailure)
            {
                return Result<CursorUpdateResponse>.Failure(opResult.Error);
            }

            sw.Stop();
            // The response echoes request.Op in the caller's original casing, not the lowered form
            // used for matching.
            return Result<CursorUpdateResponse>.Success(new CursorUpdateResponse(
                request.FocusKey,
                request.Op,
                opResult.Value,
                sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            // The raw exception goes only to the log. The caller gets the sanitized text.
            _logger.LogError(ex, "cursor_update ({Op}) failed for {FocusKey}", request.Op, request.FocusKey);
            // Any exception from a handler ends here as update_error. This includes
            // OperationCanceledException raised through the token, and exceptions thrown after a
            // handler has already saved.
            return Result<CursorUpdateResponse>.Failure(new Error(
                "update_error",
                ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// Adds a finding to the caller's cursor. Both the focus and a cursor for AgentId must exist on
    /// the aggregate, and content must be non-blank and at most MaxFindingContentLength characters.
    /// </summary>
    private async Task<Result<string>> HandleFindingAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Content))
        {
            return Result<string>.Failure(new Error("invalid_input", "Content is required for finding op"));
        }

        if (request.Content.Length > MaxFindingContentLength)
        {
            return Result<string>.Failure(new Error("invalid_input", $"Finding content exceeds {MaxFindingContentLength} characters"));
        }

        var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (focus is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
        }

        // Only checks that a cursor exists. The cursor itself is read again from the aggregate
        // after the save.
        if (!focus.Cursors.TryGetValue(request.AgentId, out var _))
        {
            return Result<string>.Failure(new Error("not_found", $"Cursor not found for agent '{request.AgentId}'"));
        }

        // A caller-supplied FindingId is used as given. Otherwise the id is "f-" followed by 32
        // hex digits, because the Guid "N" format has no dashes.
        var findingId = request.FindingId ?? $"f-{Guid.NewGuid():N}";
        focus.AddFinding(request.AgentId, findingId, request.Content);
        await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);

        // Route to realtime Gateway.
        if (_realtimeGateway is not null)
        {
            // The event payload is read back from the aggregate. It takes the cursor's last
            // finding as the one just added, so it depends on AddFinding appending to the end of
            // Findings.
            var cursorData = focus.Cursors[request.AgentId];
            var lastFinding = cursorData.Findings.Last();
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "cursor_finding", request.FocusKey, new { AgentId = request.AgentId, Finding = new { lastFinding.Id, lastFinding.Content, Tier = cursorData.ModelTier.ToString(), lastFinding.VoteScore } }), ct).ConfigureAwait(false);
        }

        // The audit entry is written only after the save and the realtime routing have both
        // finished.
        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "cursor_finding",
            Details = $"Added finding {findingId}"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success($"Finding {findingId} added");
    }

    /// <summary>
    /// Matching ignores case. Null or unrecognised text counts as an upvote. For example, "DOWN"
    /// gives -1, while "sideways" and null both give 1.
    /// </summary>
    internal static int ParseVoteType(string? vote) => vote?.ToLowerInvariant() switch
    {
        "upvote" or "up" or "1" => 1,
        "downvote" or "down" or "-1" => -1,
        _ => 1,
    };

    /// <summary>
    /// Applies a vote in two places. The vote store's increment decides the reported score, and the
    /// same vote is then replayed onto the aggregate, where a failure is only logged.
    /// </summary>
    private async Task<Result<string>> HandleVoteAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.FindingId))
        {
            return Result<string>.Failure(new Error("invalid_input", "FindingId is required for vote op"));
        }

        // 128 is the same upper bound that FocusKey is held to.
        if (request.FindingId.Length > 128)
        {
            return Result<string>.Failure(new Error("invalid_input", "FindingId must be 128 characters or fewer"));
        }

        var voteType = ParseVoteType(request.Vote);

        // The store is incremented before the aggregate is loaded, so the score changes even when
        // the aggregate step below fails.
        var score = await _voteStore.IncrementAsync(request.FocusKey, request.FindingId, voteType, ct).ConfigureAwait(false);

        try
        {
            // Also apply to aggregate event stream so replay produces identical state.
            var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
            // A missing focus skips the aggregate vote without any error. The vote still counts in
            // the store and the op succeeds.
            if (focus is not null)
            {
                // A null OwnerAgentId is passed to the aggregate as an empty string.
                focus.CastVote(request.AgentId, request.FindingId, request.OwnerAgentId ?? "", voteType);
                await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);
            }
        }
        catch (Exception aggregateEx)
        {
            // Aggregate vote may fail (finding removed, focus not active) — Redis score is authoritative.
            _logger.LogWarning(aggregateEx, "Failed to persist vote event to aggregate for {FocusKey}/{FindingId}. Redis score ({Score}) is authoritative; ES event lost.", request.FocusKey, request.FindingId, score);
        }

        // Route to realtime Gateway.
        if (_realtimeGateway is not null)
        {
            // The event carries the score returned by the vote store, not a value read from the
            // aggregate.
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "cursor_vote", request.FocusKey, new { request.FindingId, Score = score }), ct).ConfigureAwait(false);
        }

        // For example, a downvote that leaves the score at 3 is recorded as "Voted down on f-x
        // (score: 3)".
        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "cursor_vote",
            Details = $"Voted {(voteType > 0 ? "up" : "down")} on {request.FindingId} (score: {score})"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success($"Vote recorded, score: {score}");
    }

    /// <summary>
    /// Records an area and its exploration status on the caller's cursor. Requires a non-blank
    /// Area, an existing focus, and a cursor for AgentId.
    /// </summary>
    private async Task<Result<string>> HandleBoundaryAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Area))
        {
            return Result<string>.Failure(new Error("invalid_input", "Area is required for boundary op"));
        }

        var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (focus is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
        }

        if (!focus.Cursors.TryGetValue(request.AgentId, out var cursor))
        {
            return Result<string>.Failure(new Error("not_found", $"Cursor not found for agent '{request.AgentId}'"));
        }

        // Each cursor may hold at most 100 markers. Once a cursor has 100, every further boundary
        // op is refused with limit_exceeded.
        if (cursor.BoundaryMarkers.Count >= 100)
        {
            return Result<string>.Failure(new Error("limit_exceeded",
                $"Boundary markers limit ({100}) reached"));
        }

        var statusStr = request.BoundaryStatus ?? "Unexplored";
        // Parsing ignores case, and any text that fails to parse is stored as Unexplored. The
        // result and audit text still show statusStr as supplied, so "bogus" is stored as
        // Unexplored but reported as "marked as bogus".
        var status = Enum.TryParse<BoundaryStatus>(statusStr, true, out var s) ? s : BoundaryStatus.Unexplored;

        focus.MarkBoundary(request.AgentId, request.Area, status);
        await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);

        if (_realtimeGateway is not null)
        {
            // This event's QueueSize field is filled with the aggregate's Version after the save.
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "focus_update", request.FocusKey, new { QueueSize = focus.Version }), ct).ConfigureAwait(false);
        }

        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "cursor_boundary",
            Details = $"Marked boundary '{request.Area}' as {statusStr}"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success($"Boundary '{request.Area}' marked as {statusStr}");
    }

    /// <summary>
    /// The lock resource is scoped to one focus and one task, with a 10 second hold time, so two
    /// agents claiming the same task are serialised.
    /// </summary>
    private async Task<Result<string>> HandleClaimTaskAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        // Claim a task with distributed lock to prevent duplicate claims
        if (_lockManager is not null)
        {
            var lockResource = $"claim:{request.FocusKey}:{request.TaskId}";
            var lockAcquired = await _lockManager.TryAcquireAsync(lockResource, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            // A null lock means the lock could not be taken. The caller gets a conflict and the
            // task is not examined at all.
            if (lockAcquired is null)
            {
                return Result<string>.Failure(new Error("conflict",
                    $"Task '{request.TaskId}' is being claimed by another agent"));
            }

            // The lock is released when this scope exits, after ClaimTaskCoreAsync has saved or
            // thrown.
            await using var _ = lockAcquired;
            return await ClaimTaskCoreAsync(request, ct);
        }

        return await ClaimTaskCoreAsync(request, ct);
    }

    /// <summary>
    /// Performs the claim checks and the save. Fails with not_found when the focus, its task list
    /// or the task is missing, with conflict when the task is already claimed, and with
    /// phase_not_ready when earlier phases are unfinished.
    /// </summary>
    public virtual async Task<Result<string>> ClaimTaskCoreAsync(CursorUpdateRequest request, CancellationToken ct = default)
    {
        var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (focus is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
        }

        if (focus.TaskList is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Task '{request.TaskId}' not found"));
        }

        var task = focus.TaskList.Tasks.FirstOrDefault(t => t.Id == request.TaskId);
        if (task is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Task '{request.TaskId}' not found"));
        }

        // A null or empty ClaimedBy counts as unclaimed. Any other value blocks the claim, even
        // when it equals the caller's own AgentId.
        if (task.ClaimedBy is not null and not "")
        {
            return Result<string>.Failure(new Error("conflict",
                $"Task '{request.TaskId}' already claimed by '{task.ClaimedBy}'"));
        }

        // Phase gate: Phase 2+ tasks cannot be claimed until all lower phase tasks are Done
        int taskPhase = task.Phase ?? 1;
        // A null Phase is treated as phase 1, so phase 1 tasks are never gated. For example, with
        // A (phase 1, Done), B (phase null, not Done) and C (phase 3), claiming C lists B as
        // blocking and fails with "Incomplete: B".
        if (taskPhase > 1)
        {
            var blockingTasks = focus.TaskList.Tasks
                .Where(t => (t.Phase ?? 1) < taskPhase && t.Status != FocusTaskStatus.Done)
                .Select(t => t.Id)
                .ToList();

            if (blockingTasks.Count > 0)
            {
                var blockedBy = string.Join(", ", blockingTasks);
                return Result<string>.Failure(new Error("phase_not_ready",
                    $"Phase {taskPhase} tasks cannot be claimed until all prior phase tasks complete. Incomplete: {blockedBy}"));
            }
        }

        // Only InvalidOperationException from the aggregate is turned into conflict. Any other
        // exception propagates to HandleAsync and becomes update_error.
        try
        {
            focus.ClaimTask(request.TaskId, request.AgentId);
        }
        catch (InvalidOperationException ex)
        {
            return Result<string>.Failure(new Error("conflict", ex.Message));
        }

        // When a lock is held, this save happens inside it, so a second claimant loading
        // afterwards sees ClaimedBy set.
        await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);

        if (_realtimeGateway is not null)
        {
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "task_claimed", request.FocusKey, new { request.TaskId, AgentId = request.AgentId }), ct).ConfigureAwait(false);
        }

        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "cursor_claim_task",
            Details = $"Claimed task {request.TaskId}"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success($"Task '{request.TaskId}' claimed");
    }

    /// <summary>
    /// The "complete:" prefix gives completion its own lock resource. A claim and a completion of
    /// the same task therefore do not exclude each other.
    /// </summary>
    private async Task<Result<string>> HandleCompleteTaskAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        // Complete task with distributed lock to prevent duplicate completions
        if (_lockManager is not null)
        {
            var lockResource = $"complete:{request.FocusKey}:{request.TaskId}";
            var lockAcquired = await _lockManager.TryAcquireAsync(lockResource, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            if (lockAcquired is null)
            {
                return Result<string>.Failure(new Error("conflict",
                    $"Task '{request.TaskId}' is being completed by another agent"));
            }

            await using var _ = lockAcquired;
            return await CompleteTaskCoreAsync(request, ct);
        }

        return await CompleteTaskCoreAsync(request, ct);
    }

    /// <summary>
    /// Only the agent named in ClaimedBy may complete the task. A task that is already Done returns
    /// success again without an event or an audit entry.
    /// </summary>
    public virtual async Task<Result<string>> CompleteTaskCoreAsync(CursorUpdateRequest request, CancellationToken ct = default)
    {
        var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (focus is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
        }

        if (focus.TaskList is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Task '{request.TaskId}' not found"));
        }

        var task = focus.TaskList.Tasks.FirstOrDefault(t => t.Id == request.TaskId);
        if (task is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Task '{request.TaskId}' not found"));
        }

        // The claimant check runs before the Done check. Another agent asking about a finished
        // task therefore gets forbidden rather than "already completed".
        if (task.ClaimedBy != request.AgentId)
        {
            return Result<string>.Failure(new Error("forbidden",
                $"Task '{request.TaskId}' is claimed by '{task.ClaimedBy}', not '{request.AgentId}'"));
        }

        if (task.Status == FocusTaskStatus.Done)
        {
            return Result<string>.Success($"Task '{request.TaskId}' already completed");
        }

        // The aggregate must record completion before the phase check below re-reads task statuses
        // from focus.TaskList.
        focus.CompleteTask(request.TaskId, request.AgentId);
        await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);

        if (_realtimeGateway is not null)
        {
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "task_completed", request.FocusKey, new { request.TaskId, AgentId = request.AgentId }), ct).ConfigureAwait(false);

            // Check if the completed task's phase is now fully complete
            int completedPhase = task.Phase ?? 1;
            // The phase check runs only inside the gateway branch, so the phase_completed event,
            // log line and audit entry all depend on a gateway being configured. For example, in a
            // phase 2 holding X and Y with Y already Done, completing X makes every task Done, and
            // TaskCount is 2.
            var phaseTasks = focus.TaskList.Tasks.Where(t => (t.Phase ?? 1) == completedPhase).ToList();
            bool phaseComplete = phaseTasks.All(t => t.Status == FocusTaskStatus.Done);

            if (phaseComplete)
            {
                // FindingsCount adds up the findings of every cursor on the focus, not only those
                // made during this phase.
                int findingsCount = focus.Cursors.Values.Sum(c => c.Findings.Count);
                await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                    "phase_completed", request.FocusKey, new
                    {
                        Phase = completedPhase,
                        TaskCount = phaseTasks.Count,
                        FindingsCount = findingsCount,
                    }), ct).ConfigureAwait(false);

                _logger.LogInformation(
                    "Phase {Phase} completed in {FocusKey}: {TaskCount} tasks, {FindingsCount} findings",
                    completedPhase, request.FocusKey, phaseTasks.Count, findingsCount);

                await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
                {
                    AgentId = request.AgentId,
                    Action = "phase_completed",
                    Details = $"Phase {completedPhase}: {phaseTasks.Count} tasks, {findingsCount} findings"
                }, ct).ConfigureAwait(false);
            }
        }

        // This entry is appended after any phase_completed entry, so the phase entry comes first
        // in the audit order.
        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "cursor_complete_task",
            Details = $"Completed task {request.TaskId}"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success($"Task '{request.TaskId}' completed");
    }

    /// <summary>
    /// Updates only LastHeartbeat in the cursor record. It emits no aggregate event, no realtime
    /// event and no audit entry.
    /// </summary>
    private async Task<Result<string>> HandleHeartbeatAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        // Use FocusDataAccessor for heartbeat to avoid ES overhead with high-frequency updates
        var cursorData = await _dataAccessor.LoadCursorAsync(request.FocusKey, request.AgentId, ct).ConfigureAwait(false);
        if (cursorData is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Cursor not found for agent '{request.AgentId}'"));
        }

        cursorData.LastHeartbeat = DateTime.UtcNow;
        await _dataAccessor.SaveCursorAsync(request.FocusKey, request.AgentId, cursorData, ct).ConfigureAwait(false);

        return Result<string>.Success("Heartbeat recorded");
    }

    /// <summary>
    /// Cancels a cursor whose DriverType is exactly "agent" (case-sensitive). A cursor already
    /// marked Cancelled returns success without changes. The cursor record is not rewritten here;
    /// the cancellation is recorded on the aggregate through CompleteCursor.
    /// </summary>
    private async Task<Result<string>> HandleCancelAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        var cursorData = await _dataAccessor.LoadCursorAsync(request.FocusKey, request.AgentId, ct).ConfigureAwait(false);
        if (cursorData is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Cursor not found for agent '{request.AgentId}'"));
        }

        if (cursorData.DriverType != "agent")
        {
            return Result<string>.Failure(new Error("invalid_state", "Cancel op is only valid for agent-driven cursors (DriverType=agent)"));
        }

        if (cursorData.Status == "Cancelled")
        {
            return Result<string>.Success("Cursor already cancelled");
        }

        // Update aggregate event stream for cursor.cancelled event
        var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        // The status checks above use the cursor record, so this not_found happens only when the
        // record exists but the aggregate does not.
        if (focus is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
        }

        // Cancellation reuses CompleteCursor with status "Cancelled". Findings and duration are
        // fixed at 0, and tool call and token counts come from the record's Driver, or 0 when
        // there is none.
        focus.CompleteCursor(
            request.AgentId,
            "Cancelled",
            synthesis: null,
            error: null,
            toolCallCount: cursorData.Driver?.ToolCallCount ?? 0,
            tokensUsed: cursorData.Driver?.TokensUsed ?? 0,
            findingsProduced: 0,
            durationMs: 0,
            OtelTraceCapture.CurrentTraceId(),
            OtelTraceCapture.CurrentSpanId());

        // Cancel routes no realtime event. Only the save and the audit entry follow.
        await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);

        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "agent_cancelled",
            Details = $"Agent cursor cancelled (tool calls: {cursorData.Driver?.ToolCallCount ?? 0})"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success("Agent cursor cancelled");
    }

    /// <summary>
    /// Finishes a cursor in this order: update and save the cursor record, complete its claimed
    /// tasks, then record completion on the aggregate with retries. The realtime event and audit
    /// entry come last.
    /// </summary>
    private async Task<Result<string>> HandleCompleteCursorAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        var cursorData = await _dataAccessor.LoadCursorAsync(request.FocusKey, request.AgentId, ct).ConfigureAwait(false);
        if (cursorData is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Cursor not found for agent '{request.AgentId}'"));
        }

        // Once the focus is saved, its projection rewrites the entry as "Archived".
        if (cursorData.Status is "Completed" or "Error" or "Archived")
        {
            // Repeat calls end here, because the record was saved with Completed or Error on the
            // first call.
            return Result<string>.Success($"Cursor already {cursorData.Status}");
        }

        // Only a null or empty CompletionError counts as success. An empty string therefore yields
        // Completed, yet is still stored as Driver.Error by the non-null check below.
        var isSuccess = string.IsNullOrEmpty(request.CompletionError);
        var finalStatus = isSuccess ? "Completed" : "Error";

        cursorData.Status = finalStatus;
        // Creating Driver here means every later read of cursorData.Driver, including the audit
        // detail, has an object to read.
        cursorData.Driver ??= new CursorDriverConfig();
        if (request.Synthesis is not null)
        {
            cursorData.Driver.Synthesis = request.Synthesis;
        }
        if (request.CompletionError is not null)
        {
            cursorData.Driver.Error = request.CompletionError;
        }
        // Counts are overwritten only when supplied. Otherwise the values already in the record
        // are kept.
        if (request.ToolCallCount.HasValue)
        {
            cursorData.Driver.ToolCallCount = request.ToolCallCount.Value;
        }
        if (request.TokensUsed.HasValue)
        {
            cursorData.Driver.TokensUsed = request.TokensUsed.Value;
        }
        cursorData.LastHeartbeat = DateTime.UtcNow;

        // Promote the synthesis text to a real finding so scope_exhausted
        // is not false-positive when the agent produced synthesis instead of
        // calling finding separately.
        PromoteSynthesisToFinding(cursorData);

        // The record is saved with its final status before any task or aggregate work. Promotion
        // acts only when the status is Completed, so failed cursors get no synthesis finding.
        await _dataAccessor.SaveCursorAsync(request.FocusKey, request.AgentId, cursorData, ct).ConfigureAwait(false);

        // Complete each claimed task so task statuses are persisted before the
        // Focus aggregate is loaded and saved below.
        if (isSuccess && cursorData.ClaimedTasks is not null && cursorData.ClaimedTasks.Count > 0)
        {
            // Runs only on success. Each task goes through HandleCompleteTaskAsync, so each one
            // takes its own lock and does its own load and save, and it may emit phase_completed.
            foreach (var taskId in cursorData.ClaimedTasks)
            {
                // The request names only the fields completion needs. AgentId stays the caller's,
                // so the claimant check in CompleteTaskCoreAsync passes only for tasks this cursor
                // claimed.
                var taskCursorRequest = new CursorUpdateRequest(
                    request.FocusKey, "complete_task", request.AgentId,
                    Instruction: null, Content: null,
                    Synthesis: null, CompletionError: null,
                    TaskId: taskId, FindingId: null,
                    ToolCallCount: null, TokensUsed: null);

                // A failed task completion, such as a task claimed by someone else, is logged and
                // the loop continues.
                var taskResult = await HandleCompleteTaskAsync(taskCursorRequest, ct).ConfigureAwait(false);
                if (taskResult.IsFailure)
                {
                    // Non-fatal: log but don't block cursor completion
                    _logger.LogDebug("Task complete skipped for {TaskId}: {Error}", taskId, taskResult.Error);
                }
            }
        }

        // Load the Focus aggregate, promote synthesis via AddFinding and record
        // cursor.completed on the same aggregate, then save once. A save that loses
        // the race to another writer of this focus is re-applied to a fresh load. Each lost round
        // is another writer's win: as for focus_join, the rounds are bounded by the agents on the
        // freshest load, two for each (its join and its completion).
        var rounds = 0;
        // Mutates the given aggregate and reports whether another round is allowed. The rounds
        // counter is shared by every call, including the first direct one, and the budget is
        // DefaultMaxAttempts plus two per cursor on the focus passed in. With 3 cursors, that is
        // DefaultMaxAttempts + 6.
        bool ApplyCompletion(Focus focus)
        {
            // Promote synthesis as a real finding so scope_exhausted check
            // treats it as a real finding and the agent's summary is preserved.
            // Done on the same Focus aggregate BEFORE save so both events go in
            // one save; a lost race applies both again to the fresh load.
            if (isSuccess && !string.IsNullOrWhiteSpace(request.Synthesis))
            {
                // Uses the same id formula as PromoteSynthesisToFinding, with "/" replaced by "-".
                // Agent "team/a1" gives "f-team-a1-synthesis", and the existence check stops a
                // repeated round from adding it twice.
                var synthId = $"f-{request.AgentId.Replace("/", "-")}-synthesis";
                // If the aggregate has no cursor for this agent, AddFinding is still called.
                if (!focus.Cursors.TryGetValue(request.AgentId, out var existingCursor) ||
                    !existingCursor.Findings.Any(f => f.Id == synthId))
                {
                    focus.AddFinding(request.AgentId, synthId, request.Synthesis!);
                }
            }

            // Record cursor.completed (and finding.created) in the same single-save event stream.
            focus.CompleteCursor(
                request.AgentId,
                finalStatus,
                request.Synthesis,
                request.CompletionError,
                toolCallCount: request.ToolCallCount ?? 0,
                tokensUsed: request.TokensUsed ?? 0,
                findingsProduced: cursorData.Findings?.Count ?? 0,
                durationMs: 0,
                OtelTraceCapture.CurrentTraceId(),
                OtelTraceCapture.CurrentSpanId());
            // The pre-increment makes the first call count as round 1.
            return ++rounds <= ConcurrencyRetry.DefaultMaxAttempts + 2 * focus.Cursors.Count;
        }

        // When the focus no longer exists, the aggregate step is skipped and the op still reports
        // success, based on the cursor record saved above.
        var loaded = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (loaded is not null)
        {
            // The first application's return value is ignored, but it still uses up one round of
            // the budget.
            ApplyCompletion(loaded);
            // maxAttempts is set to int.MaxValue, so the rounds budget in ApplyCompletion's return
            // value is what stops retrying. A false result becomes complete_error, even though the
            // cursor record and task completions are already saved.
            if (!await ConcurrencyRetry.ExecuteAsync(
                    loaded,
                    c => _focusRepository.LoadAsync(request.FocusKey, c),
                    ApplyCompletion,
                    (f, c) => _focusRepository.SaveAsync(f, c),
                    ct,
                    maxAttempts: int.MaxValue,
                    logger: _logger,
                    subject: $"Focus {request.FocusKey} completion of {request.AgentId}").ConfigureAwait(false))
                return Result<string>.Failure(new Error("complete_error", $"Focus '{request.FocusKey}' is gone or kept changing"));
        }

        // Reached after a successful save or a missing focus, and the event carries the status
        // chosen from CompletionError.
        if (_realtimeGateway is not null)
        {
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "cursor_completed", request.FocusKey, new { request.AgentId, Status = finalStatus }), ct).ConfigureAwait(false);
        }

        // The synthesis flag reads the record's Driver, which keeps an earlier synthesis when this
        // request supplies none.
        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "cursor_completed",
            Details = $"Status={finalStatus}, ToolCalls={cursorData.Driver.ToolCallCount}, Synthesis={!string.IsNullOrEmpty(cursorData.Driver.Synthesis)}"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success($"Cursor {finalStatus}");
    }

    /// <summary>
    /// Puts a cursor back to Active for a new run. Identity and findings are kept, and the
    /// run-specific driver fields are cleared. Both the cursor record and the aggregate are
    /// updated.
    /// </summary>
    private async Task<Result<string>> HandleResetCursorAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        var cursorData = await _dataAccessor.LoadCursorAsync(request.FocusKey, request.AgentId, ct).ConfigureAwait(false);
        if (cursorData is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Cursor not found for agent '{request.AgentId}'"));
        }

        // Preserve synthesis as a permanent finding before clearing
        PromoteSynthesisToFinding(cursorData);

        // Clear driver state but preserve identity and findings
        cursorData.Status = "Active";
        // The status is set to Active only after the promotion above, because promotion acts only
        // on a cursor whose status is still Completed.
        cursorData.LastHeartbeat = DateTime.UtcNow;
        cursorData.Driver ??= new CursorDriverConfig();
        // RunId is always overwritten, and becomes null when the request carries none.
        cursorData.Driver.RunId = request.RunId;
        cursorData.Driver.Synthesis = null;
        cursorData.Driver.Error = null;
        cursorData.Driver.ToolCallCount = 0;
        cursorData.Driver.TokensUsed = 0;

        // Update instruction and provider if provided for the new task
        if (request.Instruction is not null)
        {
            // Instruction and ProviderId keep their previous values in the record unless the
            // request supplies new ones.
            cursorData.Driver.Instruction = request.Instruction;
        }
        if (request.ProviderId is not null)
        {
            cursorData.Driver.ProviderId = request.ProviderId;
        }

        await _dataAccessor.SaveCursorAsync(request.FocusKey, request.AgentId, cursorData, ct).ConfigureAwait(false);

        // Also update the Focus aggregate so the agent can receive new tasks.
        var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (focus is not null)
        {
            // Missing Instruction or ProviderId reach the aggregate as empty strings, while the
            // record keeps its earlier values. The model tier comes from the record.
            focus.ResetCursor(request.AgentId, request.Instruction ?? "", request.ProviderId ?? "",
                cursorData.ModelTier, triggeredBy: null, OtelTraceCapture.CurrentTraceId(),
                OtelTraceCapture.CurrentSpanId());
            await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);
        }

        if (_realtimeGateway is not null)
        {
            // The event reports the record's Instruction, which may be the earlier one when none
            // was supplied.
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "cursor_reset",
                request.FocusKey,
                new { cursorData.AgentId, cursorData.Status, Instruction = cursorData.Driver.Instruction }
            ), ct).ConfigureAwait(false);
        }

        // At most the first 80 characters of the instruction are logged, so a 200-character
        // instruction is cut to 80. A null instruction leaves nothing after the colon.
        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "cursor_reset",
            Details = $"Reset for new task: {request.Instruction?.Substring(0, Math.Min(request.Instruction.Length, 80))}"
        }, ct).ConfigureAwait(false);

        return Result<string>.Success("Cursor reset for new task");
    }

    /// <summary>
    /// Adds dynamically generated tasks to the Focus task list at runtime.
    /// Called by agents mid-execution when they discover new work needed.
    /// </summary>
    private async Task<Result<string>> HandleAddTasksAsync(CursorUpdateRequest request, CancellationToken ct)
    {
        // Tasks holds JSON text for a list of tasks. The error messages call it TasksJson.
        if (string.IsNullOrWhiteSpace(request.Tasks))
        {
            return Result<string>.Failure(new Error("invalid_input", "TasksJson is required for add_tasks op"));
        }

        List<FocusTaskData>? tasks;
        try
        {
            // Default System.Text.Json options apply, so property names must match FocusTaskData
            // exactly in case. Only JsonException is turned into invalid_input here.
            tasks = System.Text.Json.JsonSerializer.Deserialize<List<FocusTaskData>>(request.Tasks);
        }
        catch (System.Text.Json.JsonException ex)
        {
            return Result<string>.Failure(new Error("invalid_input", $"Invalid TasksJson: {ex.Message}"));
        }

        // The JSON literal null and an empty array are both rejected.
        if (tasks is null || tasks.Count == 0)
        {
            return Result<string>.Failure(new Error("invalid_input", "TasksJson must contain at least one task"));
        }

        var focus = await _focusRepository.LoadAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (focus is null)
        {
            return Result<string>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
        }

        // Add tasks to the Focus task list via aggregate method
        focus.AddTasks(tasks.Select(t => new DomainEvents.FocusTaskSnapshot
        {
            Id = t.Id,
            Description = t.Description,
            Expertise = t.Expertise,
            Phase = t.Phase
        }).ToList());

        // Only Id, Description, Expertise and Phase are copied into the snapshots passed to
        // AddTasks. No duplicate-id check is made in this method.
        await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);

        if (_realtimeGateway is not null)
        {
            await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                "tasks_added",
                request.FocusKey,
                new { AgentId = request.AgentId, TaskCount = tasks.Count }
            ), ct).ConfigureAwait(false);
        }

        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "tasks_added",
            Details = $"Added {tasks.Count} generated tasks"
        }, ct).ConfigureAwait(false);

        // This is the only op that also writes an information log line on success.
        _logger.LogInformation("Added {Count} generated tasks to Focus '{FocusKey}' by agent '{AgentId}'",
            tasks.Count, request.FocusKey, request.AgentId);

        return Result<string>.Success($"Added {tasks.Count} tasks");
    }

    /// <summary>
    /// Ensures a completed cursor's synthesis is saved as a real finding.
    /// Without this promotion, the scope_exhausted check sees a completed
    /// cursor with 0 findings.
    /// </summary>
    private static void PromoteSynthesisToFinding(FocusCursorData cursor)
    {
        // Acts only on status "Completed" with non-blank Driver.Synthesis. It changes the record
        // in memory only, and each caller saves it afterwards.
        if (cursor.Status != "Completed" || string.IsNullOrWhiteSpace(cursor.Driver?.Synthesis))
        {
            return;
        }

        // Findings is created when null, so the duplicate check and the Add below always have a
        // list.
        cursor.Findings ??= [];
        var synthId = $"f-{cursor.AgentId.Replace("/", "-")}-synthesis";
        // If the synthesis finding already exists, nothing is added, so calling this from both
        // complete_cursor and reset_cursor adds it at most once.
        if (cursor.Findings.Any(f => f.Id == synthId))
        {
            return;
        }

        // The promoted finding starts with status Open, like a finding created through the finding
        // op.
        cursor.Findings.Add(new CursorFindingData
        {
            Id = synthId,
            Content = cursor.Driver.Synthesis!,
            Status = "Open",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });
    }
}
