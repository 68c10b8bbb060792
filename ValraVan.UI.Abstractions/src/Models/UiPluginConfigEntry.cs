namespace ValraVan.UI.Abstractions.Models;

/// <summary>One config key a plugin expects, for the UI to display.</summary>
public sealed record UiPluginConfigEntry(
    string Key,
    string Description,
    string Type,
    string Default,     // as string, for display
    bool Required);
