using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// A plugin as the admin pages list it: loaded (enabled) or persisted as disabled.
/// </summary>
public class PluginAdminInfo
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
    /// <summary>Null when the plugin is not loaded (disabled).</summary>
    public bool? IsHealthy { get; init; }
    public IReadOnlyList<PluginOperation>? SupportedOperations { get; init; }
    public Scope DefaultScope { get; init; }
    public bool IsManuallyRegistered { get; init; }
}
