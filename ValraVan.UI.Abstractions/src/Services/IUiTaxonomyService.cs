using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Read-only access to the global domain taxonomy.</summary>
public interface IUiTaxonomyService
{
    /// <summary>
    /// Synchronous and global rather than per tenant, so the screen can call it without awaiting.
    /// </summary>
    IReadOnlyList<UiTaxonomyTerm> GetAllTerms();
}
