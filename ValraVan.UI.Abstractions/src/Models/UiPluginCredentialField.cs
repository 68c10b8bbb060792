namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// One declared credential slot surfaced for the frontend to render a secure input from.
/// Entry values themselves never leave the runtime.
/// </summary>
public sealed record UiPluginCredentialField(
    string Key,
    string Label,
    string? Description,
    string Type,
    bool Required);
