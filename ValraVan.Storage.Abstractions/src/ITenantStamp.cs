namespace ValraVan.Storage.Abstractions;

/// <summary>
/// A root that carries an explicit owning tenant (MTT-039). Default
/// <see cref="ValraVan.SharedKernel.TenantContext.DefaultTenantId"/> is the sentinel that says
/// "anyone bound in the ambient scope can touch me" — the one-tenant compatibility collar. A
/// root building toward tenancy stamps its real owner here; from then on the store write guard
/// and read predicate enforce it even if an ambient context is missing.
/// Explicit, not inferred: tagging does not make a context-less write fail-closed by default.
/// </summary>
public interface ITenantStamp
{
    /// <summary>
    /// DefaultTenantId here means the root is not yet owned by a single tenant.
    /// </summary>
    string TenantId { get; }
}
