using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// Inbox operations for the UI: reads (list/get/stats/timeline/filter-tree/related) and
    /// writes (acknowledge/reject/complete/execute/approve/deny).
    /// </summary>
    public interface IUiInboxService
    {
        /// <summary>Counts by kind/subtype/state — the tree's header totals.</summary>
        Task<UiInboxStats> GetStatsAsync(
            string userId,
            string tenantId,
            CancellationToken ct = default);

        /// <summary>
        /// Items matching the filter, newest first.
        /// </summary>
        Task<IReadOnlyList<UiInboxItem>> ListAsync(
            string userId,
            string tenantId,
            UiInboxFilter? filter = null,
            CancellationToken ct = default);

        /// <summary>
        /// One page of items matching the filter, capped at <paramref name="pageSize"/> items
        /// (empty = no older messages). <see cref="ListAsync"/> stays for callers that
        /// genuinely need the whole feed.
        /// </summary>
        Task<UiInboxPagedResult> ListPagedAsync(
            string userId,
            string tenantId,
            UiInboxFilter? filter,
            int page,
            int pageSize,
            CancellationToken ct = default);

        /// <summary>Returns null when the item is absent.</summary>
        Task<UiInboxItem?> GetByIdAsync(
            string itemId,
            string userId,
            string tenantId,
            CancellationToken ct = default);

        /// <summary>
        /// Acknowledges an item.
        /// </summary>
        Task AcknowledgeAsync(string itemId, string userId, string tenantId, CancellationToken ct = default);

        /// <summary>Ordered lifecycle slice for one aggregate.</summary>
        Task<IReadOnlyList<UiInboxItem>> GetTimelineAsync(
            string aggregateId,
            string userId,
            string tenantId,
            int limit = 50,
            CancellationToken ct = default);

        /// <summary>Items sharing a correlation chain with the viewed item.
        /// <paramref name="excludeId"/> omits the item being viewed.</summary>
        Task<IReadOnlyList<UiInboxItem>> GetRelatedAsync(
            string correlationId,
            string excludeId,
            string userId,
            string tenantId,
            CancellationToken ct = default);

        /// <summary>Rejects an item.</summary>
        Task RejectAsync(string itemId, string userId, string tenantId, CancellationToken ct = default);

        /// <summary>Completes an item, optionally with a note.</summary>
        Task<UiInboxOperationResult> CompleteAsync(
            string itemId,
            string userId,
            string tenantId,
            string? note = null,
            CancellationToken ct = default);

        /// <summary>Executes the item's runtime operation.</summary>
        Task<UiInboxOperationResult> ExecuteOperationAsync(
            string itemId,
            string userId,
            string tenantId,
            string? operation = null,
            CancellationToken ct = default);

        /// <summary>Filter dropdown sources.</summary>
        Task<IReadOnlyList<string>> ListSourcesAsync(CancellationToken ct = default);

        /// <summary>Kinds of one source.</summary>
        Task<IReadOnlyList<string>> ListKindsAsync(
            string source,
            CancellationToken ct = default);

        /// <summary>Subtypes of one source.</summary>
        Task<IReadOnlyList<string>> ListSubtypesAsync(
            string source,
            CancellationToken ct = default);

        /// <summary>Unscoped kind list for the custom-rule editor.</summary>
        Task<IReadOnlyList<string>> ListAllKindsAsync(CancellationToken ct = default);

        /// <summary>The filter tree.</summary>
        Task<IReadOnlyList<ValraVan.UI.Abstractions.Models.UiInboxFilterTreeNode>> GetFilterTreeAsync(
            CancellationToken ct = default);

        /// <summary>Approves an approval request.</summary>
        Task<ValraVan.UI.Abstractions.Models.UiInboxOperationResult> ApproveApprovalAsync(
            string requestId,
            CancellationToken ct = default);

        /// <summary>Denies an approval request.</summary>
        Task<ValraVan.UI.Abstractions.Models.UiInboxOperationResult> DenyApprovalAsync(
            string requestId,
            CancellationToken ct = default);
    }
}
