using ValraVan.Application.Abstractions.Plugins;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Derives a plugin's summary health pair from a <see cref="PluginHealth"/> snapshot.
/// <list type="bullet">
/// <item><description><b>No health data</b> (null snapshot) → (true, "load"): the plugin loaded, so nothing
/// marks it unhealthy.</description></item>
/// <item><description><b>Has health data</b> → (aggregated <c>Healthy</c>, "derived", latest success timestamp),
/// where the timestamp is the latest <c>LastSuccessAt</c> across ops (null when no op has ever succeeded).</description></item>
/// </list>
/// </summary>
internal static class PluginSummaryHealthRule
{
    internal const string SourceDerived = "derived";
    internal const string SourceLoad = "load";

    /// <summary>
    /// Example: ops with LastSuccessAt values 09:00, null and 11:30 give (health.Healthy,
    /// "derived", 11:30). An empty Operations list gives a null timestamp.
    /// </summary>
    internal static (bool Healthy, string Source, DateTime? LastSuccessAt) Derive(PluginHealth? health)
    {
        if (health == null)
            return (true, SourceLoad, null);

        DateTime? latestSuccess = null;
        foreach (var op in health.Operations)
        {
            // A strict greater-than keeps the first of equal timestamps. Ops that never succeeded
            // are skipped, so they cannot clear an earlier value.
            if (op.LastSuccessAt is { } ts && (latestSuccess == null || ts > latestSuccess))
                latestSuccess = ts;
        }

        // Healthy is taken from the snapshot as is and not recomputed from the ops.
        return (health.Healthy, SourceDerived, latestSuccess);
    }
}
