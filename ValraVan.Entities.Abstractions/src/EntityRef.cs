namespace ValraVan.Entities.Abstractions
{
    /// <summary>
    /// Names one entity: the status adapter that knows it, its type, its id and its tenant.
    /// </summary>
    public sealed record EntityRef(string AdapterKey, string EntityType, string EntityId, string TenantId);
}
