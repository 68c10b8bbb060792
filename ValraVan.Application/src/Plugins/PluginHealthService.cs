/*
 * Builds a per-plugin, per-operation health report for one tenant and user, caching the full
 * report per scope and filtering it by plugin name afterwards. On a cache miss, ComputeFullAsync
 * lists the loaded plugins, reads one analytics snapshot for the scope, and checks credentials for
 * each plugin. BuildOperationHealth turns each operation's stored counters into synthetic samples
 * that StatusRule.Compute grades. A failure reading analytics or credentials is logged and read as
 * no stats or not configured, so the report is still produced.
 */
using System.Globalization;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins;

/// <summary>
/// Computes the per-plugin / per-operation health rollup. The service is intentionally narrow:
/// it does not track failures itself; it is just a read-side merger of the live plugin registry,
/// the per-(tenant, user) scoped analytics, and the credentials check.
/// </summary>
public sealed class PluginHealthService : IPluginHealthService
{
    /// <summary>
    /// Caps LastError at 256 UTF-16 characters, so a longer stored message is cut off at that
    /// length.
    /// </summary>
    private const int LastErrorMaxLength = 256;

    private readonly IPluginHealthRegistryAdapter _registry;
    private readonly IPluginCredentialsCheck _creds;
    private readonly IToolAnalyticsStore _analytics;
    private readonly IPluginHealthCacheAdapter _cache;
    private readonly ILogger<PluginHealthService> _logger;

    public PluginHealthService(
        IPluginHealthRegistryAdapter registry,
        IPluginCredentialsCheck creds,
        IToolAnalyticsStore analytics,
        IPluginHealthCacheAdapter cache,
        ILogger<PluginHealthService> logger)
    {
        _registry = registry;
        _creds = creds;
        _analytics = analytics;
        _cache = cache;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<PluginHealthResponse> GetAsync(
        ScopeContext scope, string? pluginName, CancellationToken ct)
    {
        // A null tenant or user becomes an empty string, so a null id and an empty id share one
        // cache entry.
        var tenantId = scope.TenantId ?? string.Empty;
        var userId = scope.UserId ?? string.Empty;

        var cached = await _cache.GetAsync(tenantId, userId, ct).ConfigureAwait(false);
        // The cache lookup comes first; the registry, analytics and credentials are read only on a
        // miss, and the result is stored only then.
        var full = cached ?? await ComputeFullAsync(scope, ct).ConfigureAwait(false);
        if (cached is null)
        {
            await _cache.SetAsync(tenantId, userId, full, ct).ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(pluginName))
        {
            return full;
        }

        // Filtering runs after caching, so the cache always holds the unfiltered report; a name
        // that matches no plugin gives an empty list with the cached GeneratedAt.
        var filtered = full.Plugins
            .Where(p => string.Equals(p.Name, pluginName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return new PluginHealthResponse(full.GeneratedAt, filtered);
    }

    private async Task<PluginHealthResponse> ComputeFullAsync(ScopeContext scope, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var plugins = await _registry.GetLoadedAsync(ct).ConfigureAwait(false);

        // One scoped snapshot per request, not per plugin — a snapshot is independent of plugin name.
        var scopedStats = await SafeGetScopedStatsAsync(scope, ct).ConfigureAwait(false);

        var result = new List<PluginHealth>(plugins.Count);
        foreach (var plugin in plugins)
        {
            // Credentials are checked one plugin at a time, awaiting each before the next.
            var isConfigured = await SafeIsConfiguredAsync(plugin.Name, scope, ct).ConfigureAwait(false);
            var operations = plugin.OperationSlugs
                .Select(slug => BuildOperationHealth(plugin, slug, scopedStats, now))
                .ToList();

            // Only Broken counts here; Degraded or Unknown operations leave the plugin healthy.
            var anyDegraded = operations.Any(o => o.Status == OperationStatus.Broken);
            // Healthy needs both a "loaded" status (case-insensitive) and no Broken operation, so
            // a plugin with any other load status is unhealthy even if every operation is Ok.
            var enabled = string.Equals(plugin.LoadStatus, "loaded", StringComparison.OrdinalIgnoreCase) && !anyDegraded;

            result.Add(new PluginHealth(
                Name: plugin.Name,
                DisplayName: plugin.DisplayName,
                Version: plugin.Version,
                LoadStatus: plugin.LoadStatus,
                Healthy: enabled,
                CredentialsConfigured: isConfigured,
                Operations: operations,
                Capabilities: plugin.Capabilities,
                TrustLevel: plugin.TrustLevel));
        }

        // GeneratedAt is the compute time, and a cached report keeps it until its cache entry is
        // replaced.
        return new PluginHealthResponse(now, result);
    }

    private async Task<IReadOnlyDictionary<string, Dictionary<string, string>>> SafeGetScopedStatsAsync(
        ScopeContext scope, CancellationToken ct)
    {
        try
        {
            return await _analytics.GetToolStatsForScopeAsync(scope.TenantId ?? string.Empty, scope.UserId ?? string.Empty, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PluginHealthService: GetToolStatsForScopeAsync failed; treating as empty");
            // An empty map makes every operation resolve to zero counters and therefore Unknown.
            return new Dictionary<string, Dictionary<string, string>>();
        }
    }

    private async Task<bool> SafeIsConfiguredAsync(string pluginKey, ScopeContext scope, CancellationToken ct)
    {
        try
        {
            return await _creds.IsConfiguredAsync(pluginKey, scope, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A false result here is indistinguishable in the report from genuinely missing
            // credentials.
            _logger.LogWarning(ex, "PluginHealthService: credentials check failed for plugin={Plugin}; treating as not configured", pluginKey);
            return false;
        }
    }

    private static OperationHealth BuildOperationHealth(
        LoadedPluginSnapshot plugin,
        string opSlug,
        IReadOnlyDictionary<string, Dictionary<string, string>> allStats,
        DateTime now)
    {
        // This unlowered name is reported as McpToolName; its lowercased form is used only as a
        // stats lookup key.
        var registryToolName = $"{PluginToolNameSanitizer.Sanitize(plugin.Name)}_{PluginToolNameSanitizer.Sanitize(opSlug)}";
        var normalizedName = registryToolName.ToLowerInvariant();
        // Resolution order:
        //   1. PluginOutcomeKey.For — explicit slot for plugin-catalog tools
        //   2. Exact normalized-registry-name match
        // No suffix matching, so one tool never inherits another's counters. Fail closed to zeros.
        var legacyExtendKey = PluginOutcomeKey.For(plugin.Name, opSlug);

        // The PluginOutcomeKey bucket wins whenever it exists, even if a bucket under the
        // normalized name also exists.
        Dictionary<string, string>? resolvedStats = null;
        if (allStats.TryGetValue(legacyExtendKey, out var extendBucket))
        {
            resolvedStats = extendBucket;
        }
        else if (allStats.TryGetValue(normalizedName, out var bridgeBucket))
        {
            resolvedStats = bridgeBucket;
        }

        var stats = resolvedStats ?? new Dictionary<string, string>();

        // A counter that is missing or fails int.TryParse counts as 0.
        var success = ParseInt(stats, "successCount");
        var failure = ParseInt(stats, "errorCount");
        var lastSuccess = ParseDate(stats, "lastSuccessAt");
        var lastFailure = ParseDate(stats, "lastFailureAt");
        var lastError = stats.TryGetValue("lastError", out var rawError) && !string.IsNullOrEmpty(rawError)
            ? Truncate(rawError, LastErrorMaxLength)
            : null;

        // Materialize `(ts, success)` pairs out of the counters; an operation with zero
        // invocations passes an empty list and the rule returns Unknown.
        var records = new List<InvocationSample>(success + failure);
        // Counters carry only a last timestamp, so every success is stamped at lastSuccessAt and
        // every failure at lastFailureAt. A missing timestamp falls back to now, which places
        // those samples inside the one-hour Broken window.
        var anchorSuccess = lastSuccess ?? now;
        var anchorFailure = lastFailure ?? now;
        // For example, 3 successes with lastSuccessAt 2 minutes ago and 2 failures with
        // lastFailureAt 10 minutes ago give 5 samples with a 0.6 rate. None falls inside five
        // minutes, so StatusRule returns Degraded.
        for (var i = 0; i < success; i++)
        {
            records.Add(new InvocationSample(anchorSuccess, true));
        }
        for (var i = 0; i < failure; i++)
        {
            records.Add(new InvocationSample(anchorFailure, false));
        }

        var status = StatusRule.Compute(records, now);
        // Example is null when the plugin has no examples map or no entry for this slug.
        var example = plugin.OperationExamples is not null
            && plugin.OperationExamples.TryGetValue(opSlug, out var rawExample)
                ? rawExample
                : null;

        return new OperationHealth(
            Name: opSlug,
            Status: status,
            SuccessCount: success,
            FailCount: failure,
            LastSuccessAt: lastSuccess,
            LastFailureAt: lastFailure,
            LastError: lastError,
            Example: example,
            McpToolName: registryToolName);
    }

    private static int ParseInt(Dictionary<string, string> stats, string key)
    {
        if (!stats.TryGetValue(key, out var raw) || !int.TryParse(raw, out var n)) return 0;
        return n;
    }

    private static DateTime? ParseDate(Dictionary<string, string> stats, string key)
    {
        if (!stats.TryGetValue(key, out var raw) || string.IsNullOrEmpty(raw)) return null;
        // RoundtripKind keeps the kind carried by the text, so a trailing Z parses as UTC. An
        // unparsable value becomes null, and the sample anchor then falls back to now.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
