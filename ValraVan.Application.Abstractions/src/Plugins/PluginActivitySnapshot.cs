namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>
/// Snapshot of recent plugin activity derived from the failure tracker's
/// process-lifetime counters. Live counters are read on each
/// /api/plugins/health call so the next query reflects new activity.
/// Per the §13.2 disclosure shape.
/// </summary>
/// <param name="RecentCallCount">
/// Total invocations (success + failure) since the failure tracker last
/// reset. Process-lifetime by default — see the failure tracker's note on
/// the missing reset TTL today.
/// </param>
/// <param name="RecentFailureCount">
/// Failures alone — same window as RecentCallCount. 0 means every recent
/// call succeeded.
/// </param>
/// <param name="LastCallAtUtc">
/// Most recent call timestamp (success OR failure). Null if the plugin has
/// never been called. Lets the admin UI render "last called 4m 12s ago".
/// </param>
public sealed record PluginActivitySnapshot(
    int RecentCallCount,
    int RecentFailureCount,
    System.DateTime? LastCallAtUtc);
