namespace ValraVan.UI.Abstractions.Models;

/// <summary>A single scored similarity result.</summary>
public sealed record UiSimilarResult(
    string Source,
    string Key,
    string Title,
    string Tags,
    string Preview,
    double Score,
    string Category);
