/*
 * Exposes the catalog's actions paired with their provenance, as one read-only list.
 */
namespace ValraVan.Application.Abstractions.Actions;

public interface IActionCatalogProvenance
{
    IReadOnlyList<ActionWithProvenance> ListWithProvenance();
}
