namespace ValraVan.UI.Abstractions.Models;

/// <summary>A plugin page as the UI renders it: key, title and component tree.</summary>
public sealed record UiPluginPageDefinition
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string? Icon { get; init; }
    public List<string>? Scopes { get; init; }
    public List<UiPageComponent> Components { get; init; } = [];
}

/// <summary>Whether a page renders for the caller and, when not, why and where to fix it.</summary>
public sealed record UiPageVisibility(UiPageState State, string? Reason, string? ActionLabel, string? ActionRoute);

/// <summary>A loaded plugin page: its definition, the plugin it belongs to and its visibility.</summary>
public sealed record UiPluginPageData
{
    public required string Title { get; init; }
    public required string PluginName { get; init; }
    public required UiPluginPageDefinition PageDefinition { get; init; }
    public UiPageVisibility? Visibility { get; init; }
}
