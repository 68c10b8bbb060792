namespace ValraVan.Workflow.Abstractions;

/// <summary>The tenant alias graph — the only resolver a workflow ever gets
/// (invariant 7). Version-stamped trace lineage and the rename alias set are
/// decided with merge/fork v1.1.</summary>
public interface ITenantAliases
{
    /// <summary>The tenant's current id (self when unaliased).</summary>
    string Current(string tenantId);
}
