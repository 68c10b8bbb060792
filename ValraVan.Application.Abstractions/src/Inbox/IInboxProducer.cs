/*
 * Emits inbox items from drafts to a scope, to a whole tenant, or to a list of approver targets,
 * returning the new item id each time.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

public interface IInboxProducer
{
    public const string TenantBroadcastUserId = "__tenant__";
    public const string ApproverTargetedUserId = "__targets__";

    Task<Guid> EmitAsync(ScopeContext scope, InboxItemDraft draft, CancellationToken ct = default);
    Task<Guid> EmitTenantAsync(string tenantId, InboxItemDraft draft, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no item carries the
    /// correlation id; contentType is an optional extra argument.
    /// </summary>
    Task<Guid?> FindByCorrelationAsync(string tenantId, string correlationId, string? contentType = null, CancellationToken ct = default);
    Task<Guid> EmitToApproversAsync(string tenantId, IReadOnlyList<string> approverTargets, InboxItemDraft draft, CancellationToken ct = default);
}
