using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Dead-letter for lifecycle events that fail delivery (DEFERRED (f) resolution): unlike producer
/// emits, lifecycle events must not be silently dropped, but failing their originating call would
/// wrongly fail caller work after it already succeeded — so failures land here, host-drained.
/// </summary>
public interface IInboxLifecycleFailureSink
{
    /// <summary>
    /// The failed envelope is stored together with the reason its delivery failed, so the host can
    /// drain it later.
    /// </summary>
    Task RecordAsync(InboxLifecycleEvent envelope, string reason, CancellationToken ct = default);
    /// <summary>
    /// Listing is capped at 100 entries by default, which keeps a single drain pass bounded.
    /// </summary>
    Task<IReadOnlyList<InboxLifecycleFailure>> ListAsync(string tenantId, int limit = 100, CancellationToken ct = default);
    Task<InboxLifecycleFailure?> GetAsync(string tenantId, string id, CancellationToken ct = default);
    /// <summary>
    /// Drained entries are removed by their id, and always within their own tenant.
    /// </summary>
    Task RemoveAsync(string tenantId, string id, CancellationToken ct = default);
    /// <summary>
    /// The count is a long, so a large dead-letter backlog cannot overflow an int.
    /// </summary>
    Task<long> CountAsync(string tenantId, CancellationToken ct = default);
}
