using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Nearly every read and write takes a ScopeContext; GetByIdSystemAsync alone looks an item up by
/// tenant only.
/// </summary>
public interface IInboxService
{
    /// <summary>
    /// Unread count of items visible to this scope.
    /// </summary>
    Task<int> GetUnreadCountAsync(ScopeContext scope, CancellationToken ct = default);
    /// <summary>
    /// A null since is accepted; the count is then not bounded by any start time.
    /// </summary>
    Task<int> GetUnseenCountAsync(ScopeContext scope, DateTime? since, CancellationToken ct = default);
    /// <summary>
    /// Closes an approval row; the note may be null.
    /// </summary>
    Task<InboxActionResult> CloseApprovalRowAsync(ScopeContext scope, Guid id, string? note, CancellationToken ct = default);
    Task<InboxStats> GetStatsAsync(ScopeContext scope, CancellationToken ct = default);
    Task<IReadOnlyList<InboxItem>> ListAsync(ScopeContext scope, InboxFilter? filter = null, CancellationToken ct = default);
    Task<InboxPagedResult> GetActiveAsync(ScopeContext scope, InboxFilter filter, int page, int pageSize, CancellationToken ct = default);
    Task<InboxItem?> GetByIdAsync(ScopeContext scope, Guid id, CancellationToken ct = default);
    Task<InboxItem?> GetByIdSystemAsync(string tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<InboxItem>> GetTimelineAsync(ScopeContext scope, Guid aggregateId, int limit = 50, CancellationToken ct = default);
    Task<IReadOnlyList<InboxItem>> GetByCorrelationAsync(ScopeContext scope, string correlationId, Guid excludeId, int limit = 10, CancellationToken ct = default);
    /// <summary>
    /// Overload taking a string itemId; the Guid overload below also returns an InboxActionResult.
    /// </summary>
    Task AcknowledgeAsync(string itemId, ScopeContext scope, CancellationToken ct = default);
    Task<InboxActionResult> AcknowledgeAsync(ScopeContext scope, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Overload taking a string itemId; the Guid overload below requires a reason.
    /// </summary>
    Task RejectAsync(string itemId, ScopeContext scope, CancellationToken ct = default);
    Task<InboxActionResult> RejectAsync(ScopeContext scope, Guid id, string reason, CancellationToken ct = default);
    Task<InboxActionResult> ResolveAsync(ScopeContext scope, Guid id, ResolveRequest request, CancellationToken ct = default);
    Task<InboxActionResult> DeferAsync(ScopeContext scope, Guid id, string note, CancellationToken ct = default);
    /// <summary>
    /// Approval carries an OTP code with the request.
    /// </summary>
    Task<InboxActionResult> ApproveAsync(ScopeContext scope, Guid id, string otpCode, CancellationToken ct = default);

    // R6: write-only items panel — a plugin binds/updates/unbinds the inbox row linked
    // to one of its own workflow items. Allowed on any row (including already-decided),
    // deliberately unlike ApproveAsync/RejectAsync, whose InvalidOperationException gate
    // stops at Approval- and Alert-kind rows. UpdateWorkflowStepAsync's
    // null <paramref name="newStepInstanceId"/> preserves the currently bound id
    // (writer-leaves-column-alone convention); UnbindWorkflowAsync is a separate explicit
    // operation rather than overloading null.
    Task<InboxActionResult> BindWorkflowAsync(ScopeContext scope, Guid itemId, Guid workflowInstanceId, Guid stepInstanceId, CancellationToken ct = default);
    /// <summary>
    /// A null newStepInstanceId keeps the step that is already bound.
    /// </summary>
    Task<InboxActionResult> UpdateWorkflowStepAsync(ScopeContext scope, Guid itemId, Guid? newStepInstanceId, string workflowStatus, CancellationToken ct = default);
    /// <summary>
    /// Unbinding is its own explicit call, because passing null to UpdateWorkflowStepAsync keeps
    /// the binding instead of removing it.
    /// </summary>
    Task<InboxActionResult> UnbindWorkflowAsync(ScopeContext scope, Guid itemId, CancellationToken ct = default);

    /// <summary>
    /// Each facet list is limited to what is visible to the given scope.
    /// </summary>
    Task<IReadOnlyList<string>> ListSourcesAsync(ScopeContext scope, CancellationToken ct = default);
    Task<IReadOnlyList<InboxContentTypeUsage>> ListContentTypesAsync(ScopeContext scope, CancellationToken ct = default);
    /// <summary>
    /// Kinds and subtypes are listed for one source at a time.
    /// </summary>
    Task<IReadOnlyList<string>> ListKindsAsync(ScopeContext scope, string source, CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListSubtypesAsync(ScopeContext scope, string source, CancellationToken ct = default);
    Task<IReadOnlyList<InboxFilterTreeNode>> GetFilterTreeAsync(ScopeContext scope, CancellationToken ct = default);

    /// <summary>
    /// Per-plugin/source unit-of-work roll-up: case-normalized
    /// (TRIM + lower + space↔dash collapse) distinct value + occurrence count for
    /// one plugin's source across its scope-visible set, served from a
    /// (source, unit_of_work)-leading index overlay so it stays BOUNDED at corpus
    /// scale — never ListAsync's fetch-all-then-filter-in-memory shape (which
    /// worked at the earlier 14-row probe corpus and would not at volume).
    /// </summary>
    Task<IReadOnlyList<InboxUnitOfWorkCount>> GetUnitOfWorkRollupAsync(ScopeContext scope, string source, CancellationToken ct = default);

    /// <summary>
    /// Category roll-up: one event per resolution, so this is
    /// event-shaped — one row per resolved THREAD section (latestcommittedheads_by_scope_json_path
    /// ADDITIONAL sections gated on TimelineKind/Action='Resolved'), never a
    /// ticket-state (UnitOfWorkStatus) calculation. Unresolved threads are excluded
    /// entirely; a non-null (even empty-string) <paramref name="unitOfWork"/> filter
    /// downstream of ListResolvedByUnitOfWorkAsync's raw projection excludes rows with
    /// no resolution unit of work at all. (task-47-links-heal-share-the-
    /// same-query-with-opposite-filter-direction-null-vs-nonnull-as-the-warm-up-
    /// fingerprint-of-the-architecture pass 2: a plain non-paginated full
    /// read was FROZEN by the deploy shape at 129,297 rows / 107 batches at 5s
    /// gap, internal vs external explicit-chunk comparison, zero DB lock —
    /// the no-ORDER-BY cursor-stripper shape query once more, not a chunking/
    /// timing/envelope issue (deploy-shape-failures-act-transiently-never-
    /// reproduce-in-the-development-shape).
    /// </summary>
    Task<IReadOnlyList<InboxResolvedItem>> GetResolvedByUnitOfWorkAsync(ScopeContext scope, string source, string? unitOfWork, DateTime? sinceUtc, int limit = 200, CancellationToken ct = default);

    /// <summary>
    /// Streams all of a tenant's items in batches of up to batchSize for bulk jobs, with no scope
    /// filter applied.
    /// </summary>
    IAsyncEnumerable<IReadOnlyList<InboxItem>> StreamByTenantAsync(string tenantId, int batchSize, CancellationToken ct);
    /// <summary>
    /// Bulk write pairing each item id with its new tags; it takes no scope or tenant argument.
    /// </summary>
    Task BulkUpdateCanonicalTagsAsync(IReadOnlyList<(Guid Id, string[] Tags)> updates, CancellationToken ct);
    /// <summary>
    /// Streams rows from the given sources that have no unit of work yet, so they can be
    /// backfilled.
    /// </summary>
    IAsyncEnumerable<IReadOnlyList<InboxUnitOfWorkBackfillRow>> StreamMissingUnitOfWorkAsync(IReadOnlyList<string> sources, int batchSize, CancellationToken ct);
    /// <summary>
    /// Applies the backfilled unit-of-work values, matched to rows by item id.
    /// </summary>
    Task BulkUpdateUnitOfWorkAsync(IReadOnlyList<(Guid Id, string UnitOfWork)> updates, CancellationToken ct);
}
