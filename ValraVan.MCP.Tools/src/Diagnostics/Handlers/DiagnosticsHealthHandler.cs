/*
 * Builds a health report for the process. The vector store is probed with a real call and the
 * event store is only checked for presence. Each plugin's driver is judged from recent success and
 * failure timestamps in the shared tool-analytics store, or by an active probe when there is no
 * fresh traffic. Optional dependencies stay null when not registered, and each then yields an
 * "unavailable" entry or a fallback. Only the two store checks decide whether the overall status
 * is "healthy" or "degraded". Any unexpected exception becomes a "health_error" failure result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Storage.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host.Manifest;

namespace ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers;

/// <summary>
/// Portable health check handler that doesn't depend on Microsoft.Extensions.Diagnostics.HealthChecks.
/// </summary>
public class DiagnosticsHealthHandler : IDiagnosticsHealthHandler
{
    private readonly IVectorStore? _vectorStore;
    private readonly IEventStore? _eventStore;
    private readonly IPluginRegistry? _pluginRegistry;
    /// <summary>
    /// Supplies driver registrations; when null, the report contains no driver entries at all.
    /// </summary>
    private readonly DriverServiceRegistry? _driverRegistry;
    /// <summary>Genuine MCP tool traffic younger than this counts as driver health;
    /// older traffic falls back to an active probe.</summary>
    internal static readonly TimeSpan RecentTrafficWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Source of per-tool traffic statistics; when it is null or its read fails, every driver falls
    /// back to an active probe.
    /// </summary>
    private readonly ValraVan.Application.Abstractions.IToolAnalyticsStore? _analyticsStore;
    private readonly ILogger<DiagnosticsHealthHandler> _logger;

    public DiagnosticsHealthHandler(
        ILogger<DiagnosticsHealthHandler> logger,
        IVectorStore? vectorStore = null,
        IEventStore? eventStore = null,
        IPluginRegistry? pluginRegistry = null,
        DriverServiceRegistry? driverRegistry = null,
        ValraVan.Application.Abstractions.IToolAnalyticsStore? analyticsStore = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _vectorStore = vectorStore;
        _eventStore = eventStore;
        _pluginRegistry = pluginRegistry;
        _driverRegistry = driverRegistry;
        _analyticsStore = analyticsStore;
    }

    public async Task<ValraVan.SharedKernel.Result<DiagnosticsHealthResponse>> HandleAsync(
        DiagnosticsHealthRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var healthChecks = new List<ServiceHealth>();
            var overallHealthy = true;

            // Check IVectorStore availability
            if (_vectorStore != null)
            {
                try
                {
                    // The existence result is ignored: a call that returns without throwing counts
                    // as healthy, and any exception marks the store unhealthy with a sanitized
                    // message.
                    await _vectorStore.CollectionExistsAsync("experiences", cancellationToken).ConfigureAwait(false);
                    healthChecks.Add(new ServiceHealth("VectorStore", "healthy"));
                }
                catch (Exception ex)
                {
                    healthChecks.Add(new ServiceHealth("VectorStore", "unhealthy", ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex)));
                    overallHealthy = false;
                }
            }
            else
            {
                healthChecks.Add(new ServiceHealth("VectorStore", "unavailable"));
                overallHealthy = false;
            }

            // Check IEventStore availability
            if (_eventStore != null)
            {
                // No call is made to the event store; being injected is enough to report it
                // healthy.
                healthChecks.Add(new ServiceHealth("EventStore", "healthy"));
            }
            else
            {
                healthChecks.Add(new ServiceHealth("EventStore", "unavailable"));
                overallHealthy = false;
            }

            // Driver (engine) health, one entry per plugin. Passive: a driver with
            // recent genuine MCP traffic is judged from that traffic. Only a driver
            // without recent traffic is actively probed.
            if (_driverRegistry != null)
            {
                // Registrations are grouped by plugin name ignoring case, so "Foo" and "foo" form
                // one entry, and sorted by name so drivers appear in a stable order.
                var driversByPlugin = _driverRegistry.ListAll()
                    .GroupBy(r => r.PluginName, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Stats are read once and shared by every driver check; a null result sends each
                // driver to its active probe.
                var driverStats = await SafeGetGlobalStatsAsync(cancellationToken).ConfigureAwait(false);
                // One captured timestamp means every driver is judged against the same instant.
                var now = DateTime.UtcNow;

                // Checks run concurrently, and Task.WhenAll returns results in input order, so the
                // sorted order survives. Each check catches its own probe exception.
                var driverChecks = await Task.WhenAll(driversByPlugin.Select(
                    group => CheckDriverAsync(group.Key, group, driverStats, now, cancellationToken)))
                    .ConfigureAwait(false);
                // Driver entries never touch overallHealthy, so an unhealthy driver does not turn
                // the overall status to "degraded".
                healthChecks.AddRange(driverChecks);
            }

            var response = new DiagnosticsHealthResponse(
                overallHealthy ? "healthy" : "degraded",
                DateTime.UtcNow,
                healthChecks);

            return ValraVan.SharedKernel.Result<DiagnosticsHealthResponse>.Success(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Health check failed");
            return ValraVan.SharedKernel.Result<DiagnosticsHealthResponse>.Failure(
                new ValraVan.SharedKernel.Error("health_error", ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// Returns one "Driver:&lt;plugin&gt;" entry whose status is healthy, unhealthy or unknown, and
    /// recent traffic takes precedence over probing. With now at 12:00, lastSuccessAt 11:55 and
    /// lastFailureAt 11:50 give healthy. A lastFailureAt of 11:58 after that success gives
    /// unhealthy. If both are older than ten minutes, or there are no stats, the check falls
    /// through to a probe.
    /// </summary>
    private async Task<ServiceHealth> CheckDriverAsync(
        string pluginName,
        IEnumerable<DriverRegistration> registrations,
        Dictionary<string, Dictionary<string, string>>? stats,
        DateTime now,
        CancellationToken ct)
    {
        var component = $"Driver:{pluginName}";

        // 1. Recent genuine MCP traffic from the shared analytics store is
        //    authoritative health.
        if (stats != null
            && stats.TryGetValue(ValraVan.Plugin.Abstractions.PluginOutcomeKey.For(pluginName, "driver"), out var traffic))
        {
            var lastSuccess = ParseRoundtripDate(traffic, "lastSuccessAt");
            var lastFailure = ParseRoundtripDate(traffic, "lastFailureAt");

            // Equal success and failure timestamps count as healthy, because a failure must be
            // strictly later to win in the next branch.
            if (lastSuccess is { } succeededAt
                && now - succeededAt <= RecentTrafficWindow
                && (lastFailure is null || lastFailure <= succeededAt))
            {
                return new ServiceHealth(component, "healthy");
            }

            if (lastFailure is { } failedAt && now - failedAt <= RecentTrafficWindow
                && (lastSuccess is null || lastSuccess < failedAt))
            {
                // The stored lastError is reported when non-empty, otherwise a generic message.
                var reason = traffic.TryGetValue("lastError", out var err) && !string.IsNullOrEmpty(err)
                    ? err
                    : "Most recent driver call failed";
                return new ServiceHealth(component, "unhealthy", reason);
            }
        }

        // 2. No fresh traffic — fall back to an active probe: the manifest tool's
        //    declared healthProbe if present, else the generic handler probe.
        var probe = registrations
            .Select(r => r.HealthProbe)
            .FirstOrDefault(p => p != null);

        // The first non-null probe declared by a registration, in registration order, is
        // preferred. Failing that, the plugin's own HealthCheckAsync from the registry is used.
        if (probe == null)
        {
            var plugin = _pluginRegistry?.GetPlugin(pluginName);
            if (plugin is not null)
            {
                probe = plugin.HealthCheckAsync;
            }
        }

        if (probe == null)
        {
            // Reached when no registration declares a probe and the plugin is absent from the
            // registry, or the registry itself is null.
            return new ServiceHealth(component, "unknown");
        }

        try
        {
            // A probe that throws is reported unhealthy with its sanitized message instead of
            // failing the whole report.
            var healthy = await probe(ct).ConfigureAwait(false);
            return new ServiceHealth(component, healthy ? "healthy" : "unhealthy");
        }
        catch (Exception ex)
        {
            return new ServiceHealth(component, "unhealthy", ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex));
        }
    }

    /// <summary>
    /// A missing store and a failed read both yield null; the failure is logged as a warning and
    /// health reporting continues.
    /// </summary>
    private async Task<Dictionary<string, Dictionary<string, string>>?> SafeGetGlobalStatsAsync(CancellationToken ct)
    {
        if (_analyticsStore == null)
        {
            return null;
        }
        try
        {
            return await _analyticsStore.GetAllToolStatsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Driver health: analytics read failed; falling back to active probes");
            return null;
        }
    }

    /// <summary>
    /// Returns null when the key is missing or the value is empty or unparseable. RoundtripKind
    /// keeps the kind written in the text, so a value ending in "Z" parses as UTC, which matters
    /// because it is subtracted from DateTime.UtcNow.
    /// </summary>
    private static DateTime? ParseRoundtripDate(Dictionary<string, string> stats, string key)
    {
        return stats.TryGetValue(key, out var raw) && !string.IsNullOrEmpty(raw)
            && DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }
}
