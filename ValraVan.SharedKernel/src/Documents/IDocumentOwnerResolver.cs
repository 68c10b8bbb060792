namespace ValraVan.SharedKernel.Documents;

/// <summary>
/// Resolves a document's owner as a user ID — the <c>DocumentOwner</c> approver target.
/// </summary>
/// <remarks>
/// Shared-kernel rather than Documents-internal: the consumer may be a different domain that
/// already references the kernel; each implementation wraps the owning domain's own query.
/// </remarks>
public interface IDocumentOwnerResolver
{
    /// <summary>
    /// <para>Returns the document owner's user ID, or <c>null</c> when the owner is unknown — the
    /// schema declares no owner field, the document is absent, or the field is empty. An
    /// unresolvable target simply does not name anyone, and the caller's own rules decide what
    /// that means.</para>
    /// </summary>
    /// <param name="tenantId">The tenant that scopes the lookup.</param>
    /// <param name="docRef">The document to resolve an owner for.</param>
    /// <param name="ct">Cancels the lookup.</param>
    Task<string?> GetOwnerUserIdAsync(string tenantId, DocumentRef docRef, CancellationToken ct = default);
}
