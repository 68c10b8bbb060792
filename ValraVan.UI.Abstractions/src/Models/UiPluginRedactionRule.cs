namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Published redaction policy row.
/// </summary>
public sealed record UiPluginRedactionRule(
    string PropertyPath,
    UiRedactionKind Kind,
    string Category);
