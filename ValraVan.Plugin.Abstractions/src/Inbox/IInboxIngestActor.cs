namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// The plugin's single place to obtain a tenant-scoped identity for inbox ingest,
/// so plugins stay clean of storage-seam concerns.
/// </summary>
public interface IInboxIngestActor
{
    /// <summary>
    /// Returns a scope for the tenant, used when inbox ingest has no user.
    /// </summary>
    Task<ScopeContext> ForTenantAsync(string tenantId);
}
