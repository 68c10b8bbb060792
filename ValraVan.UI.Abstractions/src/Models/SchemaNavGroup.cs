namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Sub-row of the schema navigation that a section may be organized into.
/// </summary>
public sealed record SchemaNavGroup(string Code, string Name, int Sort);
