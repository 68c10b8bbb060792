using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

/// <summary>
/// Base of every component in a plugin page tree. Components nest through
/// <see cref="Children"/>; a child detail reads the row selected in its parent through
/// <see cref="DataSourceParam"/>.
/// </summary>
public abstract record PageComponent
{
    /// <summary>Identifier dialogs and actions address the component by; optional.</summary>
    public string? Key { get; init; }

    public List<PageComponent> Children { get; init; } = [];

    /// <summary>Operation the host calls to fill the component.</summary>
    public string? DataSource { get; init; }

    /// <summary>Context key whose value is passed to <see cref="DataSource"/>.</summary>
    public string? DataSourceParam { get; init; }

    /// <summary>Component keys (or save operation) refreshed after this component acts.</summary>
    public string? RefreshTargets { get; init; }
}

/// <summary>A titled container for other components.</summary>
public record PanelComponent : PageComponent
{
    public string? Title { get; init; }
}

/// <summary>A "Connect {provider}" card for a plugin's OAuth providers.</summary>
public record OAuthConnectComponent : PageComponent
{
    public required string PluginName { get; init; }
    public required List<string> Providers { get; init; }

    /// <summary>Provider name → scopes requested for it.</summary>
    public Dictionary<string, List<string>> ProviderScopes { get; init; } = [];
}

/// <summary>
/// The deep-link binding strip for a per-user channel; the operation names default to the
/// channel commands (<c>channel:status</c>, <c>channel:bind_request</c>, <c>channel:unbind</c>).
/// </summary>
public record DeepLinkConnectComponent : PageComponent
{
    public required string PluginName { get; init; }
    public required string ChannelLabel { get; init; }
    public string StatusOperation { get; init; } = "channel:status";
    public string BindOperation { get; init; } = "channel:bind_request";
    public string UnbindOperation { get; init; } = "channel:unbind";
}
