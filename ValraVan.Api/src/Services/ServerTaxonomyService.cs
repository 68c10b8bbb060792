/*
 * Flattens the taxonomy registry into one list: for each canonical name, each of its terms is
 * appended in the order the registry returns them.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Taxonomy.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side taxonomy service — reads terms from the ITaxonomyRegistry.
/// </summary>
public sealed class ServerTaxonomyService : IUiTaxonomyService
{
    private readonly ITaxonomyRegistry _registry;

    public ServerTaxonomyService(ITaxonomyRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Rebuilds the list on every call without caching; a name with no terms adds nothing.
    /// </summary>
    public IReadOnlyList<UiTaxonomyTerm> GetAllTerms()
    {
        var result = new List<UiTaxonomyTerm>();
        var canonicalNames = _registry.GetCanonicalNames();

        foreach (var name in canonicalNames)
        {
            var terms = _registry.GetTerms(name);
            foreach (var term in terms)
            {
                result.Add(new UiTaxonomyTerm(term.CanonicalName, term.PluginKey, term.PluginTerm));
            }
        }

        return result;
    }
}
