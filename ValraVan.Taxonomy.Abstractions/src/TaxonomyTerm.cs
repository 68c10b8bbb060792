/*
 * Record tying a plugin term to a canonical name; plugin key, language and description are
 * nullable.
 */
namespace ValraVan.Taxonomy.Abstractions;

public record TaxonomyTerm(
    string CanonicalName,
    string? PluginKey,
    string PluginTerm,
    string? Language,
    string? Description);
