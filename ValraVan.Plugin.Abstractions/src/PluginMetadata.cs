namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Metadata describing a plugin's capabilities and origin.
/// </summary>
public record PluginMetadata
{
    /// <summary>
    /// Unique plugin name (e.g., "elasticsearch", "s3-storage").
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Human-readable description.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Plugin version.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Plugin type (Provider, Hydrator, Both).
    /// </summary>
    public required PluginType Type { get; init; }

    /// <summary>
    /// Operations this plugin supports.
    /// </summary>
    public required IReadOnlyList<PluginOperation> SupportedOperations { get; init; }

    /// <summary>
    /// Default scope for this plugin's operations.
    /// </summary>
    public required Scope DefaultScope { get; init; }

    /// <summary>
    /// Whether plugin is healthy and ready.
    /// </summary>
    public bool? IsHealthy { get; init; }

    /// <summary>
    /// Where the plugin was loaded from (for dynamic plugins).
    /// </summary>
    public string? SourcePath { get; init; }

    /// <summary>
    /// Assembly path (for dynamic plugins).
    /// </summary>
    public string? AssemblyPath { get; init; }

    /// <summary>
    /// When the plugin was loaded.
    /// </summary>
    public DateTimeOffset? LoadedAt { get; init; }

    /// <summary>
    /// Configuration for this plugin instance.
    /// </summary>
    public IReadOnlyDictionary<string, object>? Configuration { get; init; }
}
