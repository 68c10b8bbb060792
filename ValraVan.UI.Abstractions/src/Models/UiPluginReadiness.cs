namespace ValraVan.UI.Abstractions.Models;

/// <summary>A plugin's rolled-up readiness and the issues behind it.</summary>
public sealed record UiPluginReadiness(
    UiPluginReadinessStatus Status,
    IReadOnlyList<string> Issues);
