/*
 * Runs the leadership steps of a focus. Elect checks the stored focus data for an existing temp
 * leader and the heartbeat store for staleness, ranks the cursors' JSON from the cursor store, and
 * records the top candidate on the focus aggregate under the per-focus lock. Preserve lets only
 * that temp leader park the focus with a handoff summary. A quorum call resets the quorum store,
 * casts the leader's StopAndPreserve vote and marks the focus data Active. A tally then counts the
 * votes and, once the quorum is reached, replaces Active with the result.
 */
using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class RaftCommandHandler
{
    // ------------------------------------------------------------------
    // focus_elect
    // ------------------------------------------------------------------

    /// <summary>
    /// Elects a temp leader from the active cursors when the leader's heartbeat is stale; a healthy
    /// heartbeat or an existing temp leader leaves things as they are.
    /// </summary>
    public async Task<Result<FocusElectResponse>> HandleAsync(FocusElectRequest request, CancellationToken cancellationToken = default)
    {
        // Only non-blank checks happen here; unlike the stage, join and decide handlers, this one
        // does not run the key through FocusKeyValidator.
        if (string.IsNullOrWhiteSpace(request.FocusKey))
            return Result<FocusElectResponse>.Failure(new Error("invalid_input", "FocusKey is required"));
        if (string.IsNullOrWhiteSpace(request.AgentId))
            return Result<FocusElectResponse>.Failure(new Error("invalid_input", "AgentId is required"));

        var sw = Stopwatch.StartNew();
        try
        {
            var focusData = await LoadFocusDataAsync(request.FocusKey).ConfigureAwait(false);
            // An existing temp leader short-circuits with success and elected false. This check
            // and the heartbeat check both read outside the lock.
            if (!string.IsNullOrEmpty(focusData.TempLeaderId))
                return Result<FocusElectResponse>.Success(new FocusElectResponse(request.FocusKey, false, focusData.TempLeaderId, null, "already_elected", sw.ElapsedMilliseconds));

            // A healthy heartbeat means nothing is elected, and no lock, save, event or audit
            // happens.
            if (!await _heartbeatStore.IsHeartbeatStaleAsync(request.FocusKey, ct: cancellationToken).ConfigureAwait(false))
                return Result<FocusElectResponse>.Success(new FocusElectResponse(request.FocusKey, false, null, null, "heartbeat_healthy", sw.ElapsedMilliseconds));

            var cursorJson = await _cursorStore.GetAllCursorsAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);
            // Cursor JSON that deserializes to null is dropped by OfType; malformed JSON throws
            // and ends as elect_error.
            var cursors = cursorJson.Values
                .Select(j => JsonSerializer.Deserialize<FocusCursorData>(j, SafeJson.CamelCase))
                .OfType<FocusCursorData>();
            var ranked = RankCandidates(cursors);
            if (ranked.Count == 0)
                return Result<FocusElectResponse>.Success(new FocusElectResponse(request.FocusKey, false, null, null, "no_candidates", sw.ElapsedMilliseconds));

            // Only the top-ranked candidate is used; the third tuple element is ignored.
            var (leaderId, tier, _) = ranked[0];
            // This is the block form of await using, so the lock is released right after the save,
            // before the event and the audit.
            await using (var focusLock = _lockManager is null
                ? null
                : await _lockManager.TryAcquireAsync($"focus:{request.FocusKey}", TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                var focus = await _focusRepository.LoadAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);
                if (focus is null)
                    return Result<FocusElectResponse>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
                // The recorded reason is always heartbeat_stale, since that is the only path that
                // reaches this line.
                focus.ElectLeader(leaderId, tier, "heartbeat_stale");
                await _focusRepository.SaveAsync(focus, cancellationToken).ConfigureAwait(false);
            }

            // The event and the audit follow only a successful save. The audit entry names the
            // requesting agent, not the elected leader.
            if (_realtimeGateway is not null)
                await _realtimeGateway.RouteAsync(new FocusRealtimeEvent("leader_elected", request.FocusKey, new { TempLeaderId = leaderId, Tier = tier }), cancellationToken).ConfigureAwait(false);
            await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
            {
                AgentId = request.AgentId,
                Action = "leader_elected",
                Details = $"Elected {leaderId} ({tier}) after stale heartbeat"
            }, cancellationToken).ConfigureAwait(false);

            sw.Stop();
            // Elected true is reported only on this path. The three early returns above report
            // false, with the reasons already_elected, heartbeat_healthy or no_candidates.
            return Result<FocusElectResponse>.Success(new FocusElectResponse(request.FocusKey, true, leaderId, tier, "elected", sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            // Any exception, including lock, load and store failures, is logged in full, while the
            // caller only sees the sanitized message.
            _logger.LogError(ex, "focus_elect failed for {FocusKey}", request.FocusKey);
            return Result<FocusElectResponse>.Failure(new Error("elect_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    // ------------------------------------------------------------------
    // focus_preserve
    // ------------------------------------------------------------------

    /// <summary>
    /// Only the temp leader may preserve: the focus parks in AwaitingDecision with the handoff summary.
    /// </summary>
    public async Task<Result<FocusPreserveResponse>> HandleAsync(FocusPreserveRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.FocusKey))
            return Result<FocusPreserveResponse>.Failure(new Error("invalid_input", "FocusKey is required"));
        if (string.IsNullOrWhiteSpace(request.AgentId))
            return Result<FocusPreserveResponse>.Failure(new Error("invalid_input", "AgentId is required"));
        if (string.IsNullOrWhiteSpace(request.HandoffSummary))
            return Result<FocusPreserveResponse>.Failure(new Error("invalid_input", "HandoffSummary is required"));

        var sw = Stopwatch.StartNew();
        try
        {
            await using var focusLock = _lockManager is null
                ? null
                : await _lockManager.TryAcquireAsync($"focus:{request.FocusKey}", TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

            var focus = await _focusRepository.LoadAsync(request.FocusKey, cancellationToken).ConfigureAwait(false);
            if (focus is null)
                return Result<FocusPreserveResponse>.Failure(new Error("not_found", $"Focus '{request.FocusKey}' not found"));
            // Leadership is checked against the freshly loaded aggregate under the lock, using
            // ordinal equality. A focus without a temp leader refuses every agent.
            if (focus.TempLeaderId != request.AgentId)
                return Result<FocusPreserveResponse>.Failure(new Error("forbidden", $"Only the temp leader can preserve. Agent '{request.AgentId}' is not the temp leader."));

            focus.Preserve(request.AgentId, request.HandoffSummary);
            await _focusRepository.SaveAsync(focus, cancellationToken).ConfigureAwait(false);

            if (_realtimeGateway is not null)
                await _realtimeGateway.RouteAsync(new FocusRealtimeEvent("focus_preserved", request.FocusKey, new { request.AgentId }), cancellationToken).ConfigureAwait(false);
            // The audit keeps at most 200 characters of the summary via Truncate; the full text
            // goes to Preserve.
            await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
            {
                AgentId = request.AgentId,
                Action = "focus_preserved",
                Details = Truncate(request.HandoffSummary, 200)
            }, cancellationToken).ConfigureAwait(false);

            sw.Stop();
            // The mode string is read after Preserve, so it reflects the new state.
            return Result<FocusPreserveResponse>.Success(new FocusPreserveResponse(request.FocusKey, "preserved", focus.Mode.ToString(), sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "focus_preserve failed for {FocusKey}", request.FocusKey);
            return Result<FocusPreserveResponse>.Failure(new Error("preserve_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    // ------------------------------------------------------------------
    // focus_quorum call / tally
    // ------------------------------------------------------------------

    /// <summary>The temp leader opens a fresh quorum and casts the first StopAndPreserve vote.</summary>
    private async Task<Result<FocusQuorumResponse>> HandleQuorumCallAsync(FocusQuorumRequest request, Stopwatch sw, CancellationToken ct)
    {
        var focusData = await LoadFocusDataAsync(request.FocusKey).ConfigureAwait(false);
        // Checks the temp leader on the stored focus data, not on the aggregate, and takes no
        // focus lock.
        if (focusData.TempLeaderId != request.AgentId)
            return Result<FocusQuorumResponse>.Failure(new Error("forbidden", $"Only the temp leader can call a quorum. Agent '{request.AgentId}' is not the temp leader."));

        // Reset comes first so that votes from an earlier quorum do not count. Calling again while
        // a quorum is active discards its votes.
        await _quorumStore.ResetAsync(request.FocusKey, ct).ConfigureAwait(false);
        // The temp leader's vote is cast automatically, always as StopAndPreserve.
        await _quorumStore.CastVoteAsync(request.FocusKey, request.AgentId, "StopAndPreserve", ct).ConfigureAwait(false);
        focusData.QuorumStatus = "Active";
        // Active is the status HandleQuorumTallyAsync requires before it tallies.
        await SaveFocusDataAsync(request.FocusKey, focusData).ConfigureAwait(false);
        await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
        {
            AgentId = request.AgentId,
            Action = "quorum_called",
            Details = "Quorum called (auto-vote StopAndPreserve)"
        }, ct).ConfigureAwait(false);

        // The tally runs right after the automatic vote, so the response already includes the
        // leader's vote. A null QuorumResult becomes an empty string.
        var tally = await ComputeQuorumTallyAsync(request.FocusKey, ct).ConfigureAwait(false);
        sw.Stop();
        return Result<FocusQuorumResponse>.Success(new FocusQuorumResponse(request.FocusKey, "call", "quorum_called", tally.Votes, tally.QuorumReached, tally.QuorumResult ?? "", sw.ElapsedMilliseconds));
    }

    /// <summary>Counts the votes; a reached majority closes the quorum with its result.</summary>
    private async Task<Result<FocusQuorumResponse>> HandleQuorumTallyAsync(FocusQuorumRequest request, Stopwatch sw, CancellationToken ct)
    {
        var focusData = await LoadFocusDataAsync(request.FocusKey).ConfigureAwait(false);
        // Without a prior call, or after a reached quorum has replaced Active with its result,
        // tallying fails with invalid_state.
        if (focusData.QuorumStatus != "Active")
            return Result<FocusQuorumResponse>.Failure(new Error("invalid_state", "No active quorum. Temp leader must call quorum first."));

        var tally = await ComputeQuorumTallyAsync(request.FocusKey, ct).ConfigureAwait(false);
        if (tally.QuorumReached)
        {
            // The result overwrites Active, so later tallies fail until the temp leader calls a
            // new quorum. A tally that is not reached saves nothing and answers pending.
            focusData.QuorumStatus = tally.QuorumResult;
            await SaveFocusDataAsync(request.FocusKey, focusData).ConfigureAwait(false);
            await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
            {
                AgentId = request.AgentId,
                Action = "quorum_result",
                Details = $"Quorum reached: {tally.QuorumResult}"
            }, ct).ConfigureAwait(false);
        }

        sw.Stop();
        return Result<FocusQuorumResponse>.Success(new FocusQuorumResponse(request.FocusKey, "tally", tally.QuorumReached ? "quorum_reached" : "pending", tally.Votes, tally.QuorumReached, tally.QuorumResult ?? "", sw.ElapsedMilliseconds));
    }
}
