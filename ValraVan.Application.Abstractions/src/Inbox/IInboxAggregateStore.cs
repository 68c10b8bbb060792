using ValraVan.Domain.Inbox;
using ValraVan.Domain.Inbox.Events;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Aggregate write/read path (change 2). Pure storage — no classification here (that's
/// DEFERRED (b) wiring, later change). Error surface handled by Infrastructure's
/// <c>SqliteInboxAggregateStore</c>, which TRANSLATES Postgres SQLSTATE 23505 (UNIQUE
/// violation on (tenant_id, aggregate_key) open-tail) into EF's
/// DbUpdateConcurrencyException(ConcurrencyState.DuplicateKeyRace) — consumers see EF types,
/// not Npgsql. Escalation-RACE losers and post-OutOfScope reopens are GRANTED VETOES, not
/// errors — each methods's contract is "resolve and/or emit the single grant record later,
/// don't retry; the race/decision is already gone" (design §6.5 DEFERRED(c); §8.1 q4/Q13).
///
/// Invariants this interface enforces only BY CONTRACT (typed contracts — Infrastructure's
/// native SQLite impl must honor each one):
/// (a) recipients are never written — recipientInboxItems rows are derived/computed at
///     query time, never persisted (design §7.3);
/// (b) only DocumentPreserve targets carry a non-null ContentRef — every other target kind
///     is stored manifest-only (Inline=null ContentRef) since its body already lives in its
///     owning plugin's table (design §6.3 "no double-store for other kinds");
/// (c) per-tenant monotonic lifecycle_sequence: each mutation below (ack/defer/resolve/
///     reopen/escalate/changed/retired) is one append-only transition row AND increments
///     the aggregate's LifecycleSequence in the SAME transaction — never a separate call
///     the caller must remember; the Same-Event-Set Rule's ordering oracle (design §6.3
///     invariant 2, §7.3);
/// (d) idempotent on CorrelationToken scoped to (tenant_id, aggregate_key) — a re-fired
///     webhook for the same correlationToken must return the existing aggregate instead of
///     creating a duplicate (design §7.3, §10.2b).
/// </summary>
public interface IInboxAggregateStore
{
    /// <summary>
    /// Returns the open-tail aggregate for (tenantId, aggregateKey) if one exists;
    /// otherwise resolves it via change 2's extract-and-normalize, persists it, and returns
    /// it. Idempotent on correlation_token scoped per (tenant_id, aggregate_key) — a
    /// re-fired outbound webhook MUST return the existing aggregate, not create a second
    /// one (design §7.3, §10.2b).
    /// </summary>
    Task<InboxAggregate> GetOrCreateAsync(string tenantId, string aggregateKey, Func<CancellationToken, Task<RemoteSnapshot>> hydrator, CancellationToken ct = default);

    /// <summary>
    /// Attaches an event to an aggregate's open tail (the event/discussion-thread primitive,
    /// design §6.3/§6.4). Same CorrelationToken rules as this entity.
    /// </summary>
    Task<Guid> AttachEventAsync(string tenantId, string aggregateKey, InboxItemDraft eventDraft, CancellationToken ct = default);

    /// <summary>
    /// Reopens a resolved/closed aggregate (v1 CLOSED→OPEN reopen transition, design §6.1)
    /// conditional on state != Open, atomically — concurrent OpenAsync-reopens of the SAME
    /// aggregate must converge to exactly one Open row (§7.3).
    /// </summary>
    Task ReopenAsync(string tenantId, string aggregateKey, string reason, CancellationToken ct = default);

    /// <summary>
    /// System close-detection transition -- resolves an open,
    /// work/ticket/approval-kind thread WITHOUT ever writing a stored coordination state or
    /// becoming the thread's current head (READ-TIME-ONLY rule: the
    /// "<see cref="InboxAggregateMessageKind.WorkStateChanged"/>" event row is attached as
    /// a historical body that never flips OpenTail). No-op if the aggregate isn't open.
    /// </summary>
    Task ResolveRemoteClosedAsync(string tenantId, string aggregateKey, string reason, string resolution = "Completed", CancellationToken ct = default);

    /// <summary>
    /// Persists <paramref name="snapshot"/>' TTL-shaped summary fields onto the open row
    /// (or an already-closed one) -- status/priority/assignees/aggregate_updated_at/
    /// aggregate_tags/snapshot_captured_at. No-op if the aggregate isn't found. Tags here
    /// are snapshot-shaped only (whatever the provider said when last asked, fixed at query
    /// time); canonical classification is the OTHER STORE (canonical_tags), owned by
    /// caller-or-inbox -- see
    /// <see cref="UpdateCanonicalTagsAsync"/> for the distinct read/write path.
    /// </summary>
    Task UpdateSnapshotAsync(string tenantId, string aggregateKey, RemoteSnapshot snapshot, CancellationToken ct = default);

    /// <summary>
    /// Read-path-only repaint of an OPEN row's stored "source system" (the denormalized
    /// Content.Json projection SWS reads first). No-op if the id doesn't exist, isn't open
    /// (closed rows stay frozen), or the raw-confirmed tag no longer crosses the gate --
    /// never touches the state machine, event rows, or the TTL snapshot columns.
    /// </summary>
    Task RefreshItemContentAsync(string tenantId, Guid itemId, string contentJson, DateTime? remoteUpdatedAt = null, CancellationToken ct = default);

    /// <summary>
    /// Client revisit-window expiry (design §12): closes this read's local, OpenTail-LESS
    /// "came back in view" presence (AggregateUiState Closed — OpenAggregateId stays pointing
    /// at the aggregate) WITHOUT touching the thread's real coordination state or its
    /// OpenTail. Contrast <see cref="ResurfaceDueDeferredAsync"/> (the other OpenTail-less
    /// archive MECHANIC), which has no automatic caller and archives authoritative
    /// thread state — see body comment for the full distinction. No-op if the aggregate
    /// isn't found; still a no-op on OpenTail (canon:
    /// brain-run-develop-inbox-archive-resurface-link-canon:groups(active,archive,link)).
    /// </summary>
    Task ResurfaceAsync(string tenantId, string aggregateKey, string reason, CancellationToken ct = default);

    /// <summary>
    /// Reads an aggregate (open or closed) without attaching/creating one — the seam a
    /// parent-before-child event needs to LINK to its graph parent's LifecycleSequence via
    /// ParentOfChildSequence (design §6.3 invariant 3), rather than guessing the column
    /// shape. Null if the aggregate key isn't recorded for this tenant.
    /// </summary>
    Task<InboxAggregate?> GetByKeyAsync(string tenantId, string aggregateKey, CancellationToken ct = default);

    /// <summary>
    /// Persists a mutated open-tail aggregate (<see cref="InboxAggregateState"/> + one
    /// <see cref="InboxAggregateLifecycleDomainEvent"/>), one EF save. Concurrency conflict
    /// (row changed between load and save) surfaces as EF's DbUpdateConcurrencyException —
    /// SaveLifecycleAsync doesn't retry; the caller re-loads and re-applies.
    /// </summary>
    Task SaveLifecycleAsync(InboxAggregate aggregate, IEnumerable<InboxAggregateLifecycleDomainEvent> events, CancellationToken ct = default);

    /// <summary>Persists one append-only graph-history mutation row (never mutates it).</summary>
    Task SaveActivityAsync(string tenantId, Guid aggregateId, string aggregateKey, string source, string action, string actor, string? actorUserId, DateTime at, long lifecycleSequence, string? detailsJson, CancellationToken ct = default);

    /// <summary>
    /// Lazily mints a stable correlation token for this aggregate's conversation group if its
    /// existing rows don't already converge on one — first from a participant with no token yet reports
    /// the minted value, unified backward forever after. <paramref name="fallbackToken"/> is the
    /// tenant-wide FindByCorrelation corpus's own value (plugin/agent/approval rows only) — used only when
    /// minting a new token, never as a persisted token itself. Returns the canonical token (caller-minted,
    /// adopted, or reused) for whatever the resolved group agrees on.
    /// </summary>
    Task<string?> EnsureCorrelationAsync(string tenantId, string aggregateKey, string fallbackToken, CancellationToken ct = default);

    /// <summary>
    /// The other live-escalator's escalatorUserId (best-effort, null if there is none) — rides the
    /// handoff-detection event's own ParentOfChildSequence column rather than growing the event payload.
    /// </summary>
    Task<string?> GetActiveEscalatorAsync(string tenantId, string aggregateKey, CancellationToken ct = default);

    /// <summary>
    /// Re-scopes the thread's CURRENT item (not an appended event) to a new canonical user —
    /// plain metadata, no event/classifier/OTP involvement. Returns the number of rows moved (0 if the
    /// head has a sibling already at the target scope, or nothing to move). <paramref name="priority"/>
    /// (null = leave alone): RE-RANKS the moved HEAD's inbox_priority column for its new effective scope
    /// (tenant-wide/own-inbox approval override, else the stored per-user item priority the passed value
    /// represents); the content.json projection and the event row stay as recorded.
    /// </summary>
    Task<int> ReassignHeadAsync(string tenantId, string aggregateKey, string newUserId, string? priority, CancellationToken ct = default);

    /// <summary>
    /// Classification seam: write-only into the open aggregate's
    /// canonical_tags column (D13, design §6.3 THREE-GROUPS; flat-list columns, not one
    /// aggregate_fields_json blob) — <see cref="UpdateSnapshotAsync"/> writes only
    /// snapshot_tags and is left wholly untouched (design §6.3). No-op if the aggregate
    /// isn't open (closed aggregates stay frozen) or isn't found. Read-only from the proxy: see
    /// <c>GetDetailAsync</c> in <c>SqliteInboxAggregateStore</c>.
    /// </summary>
    Task UpdateCanonicalTagsAsync(string tenantId, string aggregateKey, string[] canonicalTags, CancellationToken ct = default);

    /// <summary>
    /// Archive MECHANIC for system_defer/NeedsUser threads — returns every OPEN
    /// thread whose latest AggregateDeferred.Until has passed (<paramref name="asOf"/>) to
    /// NeedsRouting (fresh "New" surfacing, same Deferred-reset rule Escalate already uses)
    /// and appends an InboxTimeline.Resurfaced row, with its OWN activity row (distinct from
    /// Escalate's — this is an archival/maintenance action, not an escalation) naming the
    /// originating DeferredUntil. No automatic caller exists yet
    /// (dock/owner-urgent-and-maintenance-tasks covers the pattern for the custom executor
    /// layer; the eventual host-service caller is still NOT wired here, same deliberate
    /// stopping point as OverdueApprovalExpirySweeper). Returns the number of threads archived.
    /// </summary>
    Task<int> ResurfaceDueDeferredAsync(DateTime asOf, int max = 500, CancellationToken ct = default);

    /// <summary>
    /// Expiry SWEEP — closes open tickets whose OWN approval window
    /// (ApprovalRowClosed, OverdueAt) has passed but whose work_state is still live, resolving
    /// their StateKind to the approval's own RowDisposition (ExpiredRejected → Closed, carried
    /// separately from the provider's generic Closed classification). Deliberately a SEPARATE
    /// batch method from ResurfaceDueDeferredAsync above so its own max budget can't be
    /// starved by Defer archival volume. Returns the number of threads expired.
    /// </summary>
    Task<int> ExpireOverdueApprovalRowsAsync(DateTime asOf, int max = 500, CancellationToken ct = default);

    /// <summary>
    /// Selects aggregates due for reconciliation as of asOf, no older than maxAge, and returns at
    /// most max candidates.
    /// </summary>
    Task<IReadOnlyList<InboxReconciliationCandidate>> ListReconciliationCandidatesAsync(DateTime asOf, TimeSpan maxAge, int max, CancellationToken ct = default);
    /// <summary>
    /// Stamps the reconciliation time for one aggregate, presumably so it drops out of the next
    /// candidate listing.
    /// </summary>
    Task MarkReconciledAsync(string tenantId, string aggregateKey, DateTime at, CancellationToken ct = default);
}
