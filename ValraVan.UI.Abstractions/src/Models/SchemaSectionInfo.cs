namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Catalogue entry for a <see cref="SchemaSection"/>: slug, label, icon.
/// </summary>
public sealed record SchemaSectionInfo(
    SchemaSection Section,
    string Slug,
    string Label,
    string Icon);
