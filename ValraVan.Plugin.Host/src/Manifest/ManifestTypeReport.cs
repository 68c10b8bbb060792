namespace ValraVan.Plugin.Host.Manifest;

/// <summary>Outcome of the manifest type-name check: fatal conflicts and non-fatal warnings.</summary>
public readonly record struct ManifestTypeReport(
    IReadOnlyList<string> Fatal,
    IReadOnlyList<string> Warnings);
