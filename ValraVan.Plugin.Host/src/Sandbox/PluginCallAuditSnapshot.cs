namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Aggregate-only audit snapshot for one plugin.
/// </summary>
public sealed record PluginCallAuditSnapshot(
    int RecentCallCount,
    int RecentFailureCount,
    DateTime? LastCallAtUtc);
