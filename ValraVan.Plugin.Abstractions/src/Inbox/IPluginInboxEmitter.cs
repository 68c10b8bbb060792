using ValraVan.Domain.Inbox;

namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// Plugin seam into the universal inbox. The plugin never talks to the storage
/// directly.
/// </summary>
public interface IPluginInboxEmitter
{
    /// <summary>
    /// Projects a draft into the inbox for the given scope. Returns the
    /// item id.
    /// </summary>
    Task<Guid> EmitAsync(
        ScopeContext scope,
        PluginInboxDraft draft,
        CancellationToken ct = default);

    /// <summary>
    /// Convenience for tenant-level emitters that do not carry a user scope.
    /// </summary>
    Task<Guid> EmitTenantAsync(
        string tenantId,
        PluginInboxDraft draft,
        CancellationToken ct = default);

    /// <summary>
    /// Emits an inbox item that belongs to a parent aggregate.
    /// </summary>
    Task<Guid> EmitToAggregateAsync(
        ScopeContext scope,
        PluginAggregateDraft aggregate,
        PluginInboxDraft item,
        CancellationToken ct = default);
}
