/*
 * Immutable records carry plugin data: the outcome of publishing an authored plugin, and a
 * snapshot of a loaded plugin's metadata and operations.
 */
namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>Result of publishing an authored plugin.</summary>
public sealed record PluginDeploymentResult(
    bool Success,
    string PluginName,
    string PublishPath,
    string? Error,
    long DurationMs);
/// <summary>
/// Capabilities and TrustLevel default to null when callers omit them.
/// </summary>
public sealed record LoadedPluginSnapshot(
    string Name,
    string DisplayName,
    string Version,
    string LoadStatus,
    IReadOnlyList<string> OperationSlugs,
    IReadOnlyDictionary<string, string> OperationExamples,
    PluginCapabilities? Capabilities = null,
    string? TrustLevel = null);
