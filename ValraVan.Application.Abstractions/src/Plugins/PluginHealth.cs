namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>
/// Plugin health DTO. Wire-shape pinned by per-endpoint tests; subtle field
/// renames break admin UI binding.
///
/// Capabilities and TrustLevel are additions of ADR-0080.
/// </summary>
/// <param name="Name">Plugin instance name (unique key in the registry).</param>
/// <param name="DisplayName">Human-readable plugin name, surfaced by the admin UI's plugin list.</param>
/// <param name="Version">Optional plugin version string from the loader manifest/assembly metadata.</param>
/// <param name="LoadStatus">Loader status string — "loaded", "rejected", "failed", etc.</param>
/// <param name="Healthy">True when Operations all report Healthy AND the plugin loaded cleanly AND credentials are configured (subject to per-plugin defaults).</param>
/// <param name="CredentialsConfigured">True if the plugin's required secrets resolved at startup.</param>
/// <param name="Operations">Per-operation breakdown; one entry per declared interface method.</param>
/// <param name="Capabilities">§13.2: capability disclosure — null until plugin reports it.</param>
/// <param name="TrustLevel">§13.2: operator trust assertion — null until plugin reports it.</param>
public sealed record PluginHealth(
    string Name,
    string DisplayName,
    string? Version,
    string LoadStatus,
    bool Healthy,
    bool CredentialsConfigured,
    System.Collections.Generic.IReadOnlyList<OperationHealth> Operations,
    PluginCapabilities? Capabilities = null,
    string? TrustLevel = null);
