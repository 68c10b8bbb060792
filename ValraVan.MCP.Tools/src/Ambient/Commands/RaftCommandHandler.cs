/*
 * Serves heartbeat and quorum commands for a named focus, reading the focus record as camel-case
 * JSON from the coherence store. A heartbeat is written only when the caller is the focus's
 * scene-setter or temp leader. It is kept for a TTL taken from the request. A quorum request is
 * routed by its op. A vote needs a quorum whose status is "Active"; it stores the vote and an
 * audit entry, then recomputes the tally from every stored vote against a strict majority of the
 * focus's cursor count. Both public handlers log any exception and return it as a sanitized
 * failure result instead of rethrowing.
 */
namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands
{
    using System.Diagnostics;
    using System.Text.Json;
    using Dispatch.IO;
    using ValraVan.Application.Abstractions;
    using ValraVan.Application.Abstractions.Focus;
    using ValraVan.Application.Abstractions.Handlers;
    using ValraVan.Application.Abstractions.Models;
    using ValraVan.Domain.Repositories;
    using ValraVan.SharedKernel;
    using ValraVan.Coordination;
    using Microsoft.Extensions.Logging;

    /// <summary>Handles focus_heartbeat, focus_elect, focus_quorum and focus_preserve commands.</summary>
    public partial class RaftCommandHandler : IFocusHeartbeatCommandHandler, IFocusElectCommandHandler, IFocusQuorumCommandHandler, IFocusPreserveCommandHandler
    {
        private readonly IFocusRepository _focusRepository;
        /// <summary>
        /// Holds each focus record as a JSON string and the index of focus keys that have been
        /// saved.
        /// </summary>
        private readonly IFocusCoherenceStore _coherenceStore;
        /// <summary>
        /// Per-agent votes for a focus; the tally reads the whole set back on every vote.
        /// </summary>
        private readonly IFocusQuorumStore _quorumStore;
        /// <summary>
        /// Only the cursor count is used in this code, and it sets the quorum size.
        /// </summary>
        private readonly IFocusCursorStore _cursorStore;
        private readonly IFocusAuditStore _auditStore;
        private readonly IFocusHeartbeatStore _heartbeatStore;
        /// <summary>
        /// The only dependencies that may be null; the constructor stores them without a check.
        /// </summary>
        private readonly IGateway<FocusRealtimeEvent>? _realtimeGateway;
        private readonly IDistributedLockManager? _lockManager;
        private readonly ILogger<RaftCommandHandler> _logger;
        private readonly IDefaultFocusPolicy _defaultFocusPolicy;

        /// <summary>
        /// Throws ArgumentNullException for any null required dependency before the handler can be
        /// used.
        /// </summary>
        public RaftCommandHandler(IFocusRepository focusRepository, IFocusCoherenceStore coherenceStore, IFocusQuorumStore quorumStore, IFocusCursorStore cursorStore, IFocusAuditStore auditStore, IFocusHeartbeatStore heartbeatStore, ILogger<RaftCommandHandler> logger, IGateway<FocusRealtimeEvent>? realtimeGateway, IDistributedLockManager? lockManager, IDefaultFocusPolicy defaultFocusPolicy)
        {
            _focusRepository = focusRepository ?? throw new ArgumentNullException(nameof(focusRepository));
            _coherenceStore  = coherenceStore  ?? throw new ArgumentNullException(nameof(coherenceStore));
            _quorumStore     = quorumStore     ?? throw new ArgumentNullException(nameof(quorumStore));
            _cursorStore     = cursorStore     ?? throw new ArgumentNullException(nameof(cursorStore));
            _auditStore      = auditStore      ?? throw new ArgumentNullException(nameof(auditStore));
            _heartbeatStore  = heartbeatStore  ?? throw new ArgumentNullException(nameof(heartbeatStore));
            _logger          = logger          ?? throw new ArgumentNullException(nameof(logger));
            _realtimeGateway = realtimeGateway;
            _lockManager     = lockManager;
            ArgumentNullException.ThrowIfNull(defaultFocusPolicy);
            _defaultFocusPolicy = defaultFocusPolicy;
        }

        // ------------------------------------------------------------------
        // focus_heartbeat
        // ------------------------------------------------------------------

        public async Task<Result<FocusHeartbeatResponse>> HandleAsync(FocusHeartbeatRequest request, CancellationToken cancellationToken = default)
        {
            // Whitespace-only keys count as missing; these checks return failure results and run
            // before any store is touched.
            if (string.IsNullOrWhiteSpace(request.FocusKey))
                return Result<FocusHeartbeatResponse>.Failure(new Error("invalid_input", "FocusKey is required"));
            if (string.IsNullOrWhiteSpace(request.AgentId))
                return Result<FocusHeartbeatResponse>.Failure(new Error("invalid_input", "AgentId is required"));

            // Times only the work after validation; the elapsed milliseconds go back in the
            // response.
            var sw = Stopwatch.StartNew();
            try
            {
                // Authorize: only scene-setter or temp leader may write heartbeat
                var focusData = await LoadFocusDataAsync(request.FocusKey).ConfigureAwait(false);
                // Plain string equality, so the ids must match exactly, including case.
                bool isSceneSetter = focusData.SceneSetterId == request.AgentId;
                bool isTempLeader  = focusData.TempLeaderId  == request.AgentId;
                if (!isSceneSetter && !isTempLeader)
                    return Result<FocusHeartbeatResponse>.Failure(new Error("forbidden", $"Only the scene-setter or temp leader can write heartbeat. Agent '{request.AgentId}' is not authorized."));

                // A zero or negative interval falls back to 30 seconds; for example, IntervalMs
                // 5000 gives a 5-second TTL.
                var ttl = TimeSpan.FromMilliseconds(request.IntervalMs > 0 ? request.IntervalMs : 30_000);
                await _heartbeatStore.WriteHeartbeatAsync(request.FocusKey, request.AgentId, ttl, cancellationToken).ConfigureAwait(false);

                sw.Stop();
                return Result<FocusHeartbeatResponse>.Success(new FocusHeartbeatResponse(request.FocusKey, "heartbeat_written", sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                // Covers the load, the JSON parse and the store write; the message is passed
                // through ExceptionSanitizer before it reaches the caller.
                _logger.LogError(ex, "focus_heartbeat failed for {FocusKey}", request.FocusKey);
                return Result<FocusHeartbeatResponse>.Failure(new Error("heartbeat_error", ExceptionSanitizer.Sanitize(ex)));
            }
        }

        // ------------------------------------------------------------------
        // focus_quorum (call | vote | tally)
        // ------------------------------------------------------------------

        public async Task<Result<FocusQuorumResponse>> HandleAsync(FocusQuorumRequest request, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(request.FocusKey))
                return Result<FocusQuorumResponse>.Failure(new Error("invalid_input", "FocusKey is required"));
            if (string.IsNullOrWhiteSpace(request.AgentId))
                return Result<FocusQuorumResponse>.Failure(new Error("invalid_input", "AgentId is required"));
            if (string.IsNullOrWhiteSpace(request.Op))
                return Result<FocusQuorumResponse>.Failure(new Error("invalid_input", "Op is required (call|vote|tally)"));
            // The default focus is private and has no quorum surface (spec §8.3).
            if (_defaultFocusPolicy.IsDefault(request.FocusKey))
                return Result<FocusQuorumResponse>.Failure(new Error("focus_quorum_invalid", $"Cannot run focus_quorum on default focus '{request.FocusKey}'. The default focus is per-(tenant, user)-private and has no quorum surface to form over (spec §8.3). Use an explicit named focus."));

            // The stopwatch is handed to the op handler, which stops it just before it builds its
            // response.
            var sw = Stopwatch.StartNew();
            try
            {
                // The op is lower-cased first, so "VOTE" and "vote" both reach the vote path; an
                // unknown op returns invalid_input without calling any store.
                return request.Op.ToLowerInvariant() switch
                {
                    "call"  => await HandleQuorumCallAsync(request, sw, cancellationToken).ConfigureAwait(false),
                    "vote"  => await HandleQuorumVoteAsync(request, sw, cancellationToken).ConfigureAwait(false),
                    "tally" => await HandleQuorumTallyAsync(request, sw, cancellationToken).ConfigureAwait(false),
                    _       => Result<FocusQuorumResponse>.Failure(new Error("invalid_input", $"Unknown quorum op '{request.Op}'. Use: call|vote|tally")),
                };
            }
            catch (Exception ex)
            {
                // Also catches exceptions thrown inside the awaited op handlers.
                _logger.LogError(ex, "focus_quorum ({Op}) failed for {FocusKey}", request.Op, request.FocusKey);
                return Result<FocusQuorumResponse>.Failure(new Error("quorum_error", ExceptionSanitizer.Sanitize(ex)));
            }
        }

        /// <summary>
        /// Records one agent's vote, then returns the fresh tally in the same response.
        /// </summary>
        private async Task<Result<FocusQuorumResponse>> HandleQuorumVoteAsync(FocusQuorumRequest request, Stopwatch sw, CancellationToken ct)
        {
            var focusData = await LoadFocusDataAsync(request.FocusKey).ConfigureAwait(false);
            // Any status other than exactly "Active" rejects the vote before anything is written.
            if (focusData.QuorumStatus != "Active")
                return Result<FocusQuorumResponse>.Failure(new Error("invalid_state", "No active quorum. Temp leader must call quorum first."));

            // A missing or unrecognized vote counts as StopAndPreserve; for example, "Continue"
            // maps to ContinueExploring, and "abstain" maps to StopAndPreserve.
            var vote = request.Vote?.ToLowerInvariant() switch
            {
                "stopandpreserve" or "stop" or "preserve" => "StopAndPreserve",
                "continueexploring" or "continue" or "exploring" => "ContinueExploring",
                _ => "StopAndPreserve"
            };

            // The vote is stored before the tally runs, so the tally below already includes it.
            await _quorumStore.CastVoteAsync(request.FocusKey, request.AgentId, vote, ct).ConfigureAwait(false);
            await _auditStore.AppendAsync(request.FocusKey, new FocusAuditEntry
            {
                AgentId = request.AgentId,
                Action = "quorum_vote",
                Details = $"Voted: {vote}"
            }, ct).ConfigureAwait(false);

            // Auto-tally
            var tallyResult = await ComputeQuorumTallyAsync(request.FocusKey, ct).ConfigureAwait(false);
            // The response carries the normalized vote label plus the full vote map and the quorum
            // outcome.
            sw.Stop();
            return Result<FocusQuorumResponse>.Success(new FocusQuorumResponse(request.FocusKey, "vote", $"vote_recorded:{vote}", tallyResult.Votes, tallyResult.QuorumReached, tallyResult.QuorumResult, sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Counts stored votes into two buckets and compares each bucket with a majority of the
        /// cursor count.
        /// </summary>
        private async Task<QuorumTallyResult> ComputeQuorumTallyAsync(string focusKey, CancellationToken ct)
        {
            var allVotes = await _quorumStore.GetAllVotesAsync(focusKey, ct).ConfigureAwait(false);

            var stopCount = 0;
            var continueCount = 0;
            foreach (var kv in allVotes)
            {
                // Any stored value other than exactly "StopAndPreserve" is counted as a continue
                // vote.
                if (kv.Value == "StopAndPreserve") stopCount++;
                else continueCount++;
            }

            var cursorCount = await _cursorStore.GetCursorCountAsync(focusKey, ct).ConfigureAwait(false);
            // Integer division: 4 cursors give 4/2+1 = 3 and 5 cursors also give 3; zero cursors
            // are raised to 1, giving a quorum of 1, so a single vote decides.
            var quorum = Math.Max(cursorCount, 1L) / 2L + 1L; // strict majority

            // The vote total is not capped by the cursor count, so both sides can reach quorum at
            // once.
            var quorumReached = stopCount >= quorum || continueCount >= quorum;
            string? quorumResult = null;
            // Ties go to StopAndPreserve; for example, with a quorum of 1, one stop vote and one
            // continue vote give StopAndPreserve.
            if (quorumReached)
                quorumResult = stopCount >= continueCount ? "StopAndPreserve" : "ContinueExploring";

            return new QuorumTallyResult(allVotes, quorumReached, quorumResult);
        }

        // ------------------------------------------------------------------
        // Private helpers
        // ------------------------------------------------------------------

        private async Task<FocusData> LoadFocusDataAsync(string focusKey)
        {
            // A null or empty JSON yields a new record with only the key and status "active"; a
            // JSON literal null yields a record with only the key set.
            var json = await _coherenceStore.GetFocusJsonAsync(focusKey).ConfigureAwait(false);
            if (string.IsNullOrEmpty(json))
                return new FocusData { FocusKey = focusKey, Status = "active" };
            return JsonSerializer.Deserialize<FocusData>(json, SafeJson.CamelCase) ?? new FocusData { FocusKey = focusKey };
        }

        /// <summary>
        /// Writes the serialized record first and then adds the key to the focus index.
        /// </summary>
        private async Task SaveFocusDataAsync(string focusKey, FocusData focusData)
        {
            var json = JsonSerializer.Serialize(focusData, SafeJson.CamelCase);
            await _coherenceStore.SetFocusJsonAsync(focusKey, json).ConfigureAwait(false);
            await _coherenceStore.AddToFocusIndexAsync(focusKey).ConfigureAwait(false);
        }

        /// <summary>
        /// The result is exactly maxLength long when cut; for example, a 10-character text with
        /// maxLength 8 keeps 5 characters plus "...". maxLength must be at least 3.
        /// </summary>
        private static string Truncate(string text, int maxLength) =>
            text.Length > maxLength ? text[..(maxLength - 3)] + "..." : text;

        // ------------------------------------------------------------------
        // Primary election path
        // ------------------------------------------------------------------

        /// <summary>
        /// Tier-ranks the active cursors for the cursor-drain election path:
        /// Opus (3) > Sonnet (2) > Haiku (1); ties go to the earliest
        /// CreatedAt cursor, then to the ordinally-smallest agentId.
        /// </summary>
        internal static List<(string AgentId, string Tier, DateTime CreatedAt)> RankCandidates(IEnumerable<FocusCursorData> cursors)
            => cursors
                .Where(c => string.Equals(c.Status, "Active", StringComparison.Ordinal))
                .Select(c => (c.AgentId, c.ModelTier, c.CreatedAt))
                .OrderByDescending(c => TierRank(c.ModelTier))
                .ThenBy(c => c.CreatedAt)
                .ThenBy(c => c.AgentId, StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// Matching is case-sensitive, and any other tier, including null, ranks 0, below Haiku.
        /// </summary>
        private static int TierRank(string tier) => tier switch
        {
            "Opus"   => 3,
            "Sonnet" => 2,
            "Haiku"  => 1,
            _        => 0,
        };

        /// <summary>
        /// Carries the full agent-to-vote map so the vote response can return it unchanged.
        /// </summary>
        private sealed record QuorumTallyResult(Dictionary<string, string> Votes, bool QuorumReached, string? QuorumResult);
    }
}
