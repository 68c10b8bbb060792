namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// One row of a plugin taxonomy table. <see cref="Terms"/> preserves the published
/// synonym order.
/// </summary>
public sealed record UiPluginTaxonomyRow(
    string Canonical,
    IReadOnlyList<string> Terms);
