/*
 * Handles the scene-setter's decision on a named focus: after input checks it takes the per-focus
 * lock, loads the focus, checks the caller and the state, and counts the open findings left out of
 * all three ID lists. Only a zero count commits and saves the focus. A positive count still
 * returns success, with BLOCKED_ON_DECISIONS and nothing saved. Either way a focus_decided
 * realtime event (when a gateway is registered) and an audit entry follow, and any exception
 * becomes a sanitized decide_error.
 */
using System.Diagnostics;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Aggregates;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class FocusDecideCommandHandler
{
    /// <summary>
    /// The scene-setter's decision: while an open finding is in none of the three lists the focus
    /// stays BLOCKED_ON_DECISIONS; otherwise it is committed with the synthesis.
    /// </summary>
    public async Task<Result<FocusDecideResponse>> HandleAsync(FocusDecideRequest request, CancellationToken cancellationToken = default)
    {
        if (!FocusKeyValidator.IsValid(request.FocusKey))
            return Result<FocusDecideResponse>.Failure(new Error("invalid_input", FocusKeyValidator.ErrorMessage));
        if (string.IsNullOrWhiteSpace(request.AgentId))
            return Result<FocusDecideResponse>.Failure(new Error("invalid_input", "AgentId is required"));
        if (string.IsNullOrWhiteSpace(request.Synthesis))
            return Result<FocusDecideResponse>.Failure(new Error("invalid_input", "Synthesis is required"));
        // The default focus is refused before any lock or load, so it can never be committed
        // through this handler.
        if (_defaultFocusPolicy.IsDefault(request.FocusKey))
            return Result<FocusDecideResponse>.Failure(new Error("focus_decide_invalid", $"Cannot decide the default focus '{request.FocusKey}'. Use an explicit named focus."));

        // Null lists count as empty. The counts reported in the audit and the response come from
        // these parsed lists, so an ID that matches no finding is still counted in them.
        var accepted = ParseFindingIdList(request.AcceptedFindings ?? "");
        var deferred = ParseFindingIdList(request.DeferredFindings ?? "");
        var dismissed = ParseFindingIdList(request.DismissedFindings ?? "");

        var sw = Stopwatch.StartNew();
        try
        {
            // The lock key is the same one the stage, join, elect and preserve handlers use, and
            // it is held until the method returns. Without a lock manager the handler runs
            // unlocked.
            await using var focusLock = _lockManager is null
                ? null
                : await _lockManager.TryAcquireAsync($"focus:{request.FocusKey}", TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

            var focus = await _focusRepository.LoadAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);
            if (focus is null)
                return Result<FocusDecideResponse>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
            // Ordinal string equality: the agent ID must match the scene-setter exactly, case
            // included.
            if (focus.SceneSetterId != request.AgentId)
                return Result<FocusDecideResponse>.Failure(new Error("forbidden", $"Only the scene-setter '{focus.SceneSetterId}' can decide this focus."));
            if (focus.Mode == FocusMode.Committed)
                return Result<FocusDecideResponse>.Failure(new Error("invalid_state", $"Focus '{request.FocusKey}' is already committed"));

            // The union of the three lists uses ordinal comparison, so an ID named in two lists
            // counts once and case matters. Example: open findings f1, f2 and f3 across all
            // cursors, with f1 accepted and f2 dismissed, give undecided 1 and
            // BLOCKED_ON_DECISIONS; adding f3 to deferred gives 0 and COMPLETED.
            var decided = accepted.Concat(deferred).Concat(dismissed).ToHashSet(StringComparer.Ordinal);
            // Only findings with Open status block the commit; findings in any other status are
            // ignored whether they are listed or not.
            var undecided = focus.Cursors.Values
                .SelectMany(c => c.Findings)
                .Count(f => f.Status == FindingStatus.Open && !decided.Contains(f.Id));

            var status = undecided > 0 ? "BLOCKED_ON_DECISIONS" : "COMPLETED";
            if (undecided == 0)
            {
                focus.Commit(request.AgentId, request.Synthesis);
                await _focusRepository.SaveAsync(focus, cancellationToken).ConfigureAwait(false);
            }

            if (_realtimeGateway is not null)
            {
                await _realtimeGateway.RouteAsync(new FocusRealtimeEvent(
                    "focus_decided", request.FocusKey, new { Status = status, Undecided = undecided }), cancellationToken).ConfigureAwait(false);
            }

            await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
            {
                AgentId = request.AgentId,
                Action = "focus_decided",
                Details = $"{status}: accepted {accepted.Count}, deferred {deferred.Count}, dismissed {dismissed.Count}, undecided {undecided}"
            }, cancellationToken).ConfigureAwait(false);

            sw.Stop();
            return Result<FocusDecideResponse>.Success(new FocusDecideResponse(
                request.FocusKey, status, request.Synthesis, accepted.Count, deferred.Count, dismissed.Count, sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "focus_decide failed for {FocusKey}", request.FocusKey);
            return Result<FocusDecideResponse>.Failure(new Error("decide_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }
}
