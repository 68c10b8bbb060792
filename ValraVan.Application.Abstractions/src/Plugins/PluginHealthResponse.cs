namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>
/// Top-level wrapper returned by GET /api/plugins/health. Carries the
/// snapshot's generation timestamp so admin UI cache-bust logic can compare.
/// </summary>
/// <param name="GeneratedAt">UTC timestamp at which the health snapshot was computed (server clock).</param>
/// <param name="Plugins">Per-plugin health entries — one per registered plugin (loaded, rejected, or failed).</param>
public sealed record PluginHealthResponse(
    System.DateTime GeneratedAt,
    System.Collections.Generic.IReadOnlyList<PluginHealth> Plugins);
