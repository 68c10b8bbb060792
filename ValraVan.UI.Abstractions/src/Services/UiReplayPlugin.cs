namespace ValraVan.UI.Abstractions.Services;

/// <summary>Plugin entry for portable job replay dialogs.</summary>
public sealed record UiReplayPlugin(
    string PluginKey,
    string DisplayName,
    string ContainerLabel,
    string ItemLabel);
