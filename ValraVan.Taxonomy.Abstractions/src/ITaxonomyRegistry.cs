/*
 * Contract for mapping each plugin's terms to canonical names, registered and cleared per plugin
 * key; Resolve's result is nullable.
 */
namespace ValraVan.Taxonomy.Abstractions;

public interface ITaxonomyRegistry
{
    string? Resolve(string pluginKey, string pluginTerm);
    IReadOnlyList<TaxonomyTerm> GetTerms(string canonicalName);
    IReadOnlyList<string> GetCanonicalNames();
    void RegisterFromManifest(string pluginKey, Dictionary<string, List<string>> taxonomy);
    void Clear(string pluginKey);
}
