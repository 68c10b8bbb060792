namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Mapped validation errors for editor forms.
/// </summary>
public sealed record EditorErrorSet(
    IReadOnlyDictionary<string, string> FieldErrors,
    string? BannerMessage);
