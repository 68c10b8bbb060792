namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>Identity of the operation's access scope (user and tenant).</summary>
public sealed record OperationScope(string UserId, string TenantId);
