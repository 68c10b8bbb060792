namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>Identifies a collective operation member by adapter key, entity type, entity id and tenant.</summary>
public sealed record MemberRef(
    string AdapterKey,
    string EntityType,
    string EntityId,
    string TenantId);
