/*
 * Queries a Prometheus server over its HTTP API for target health, raw query results, targets,
 * alerts and rules, and probes the readiness endpoints of Prometheus, Loki and Grafana. Base URLs
 * are read once from configuration through ObservabilityUrlPolicy, and an empty URL marks a
 * component as not configured. The raw-JSON methods go through the private GetAsync helper, which
 * returns null when Prometheus is not configured, the status is not successful or any exception
 * occurs. Both health methods turn counts into "healthy", "degraded" or "unhealthy" through
 * DeriveStatus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Observability;

using ValraVan.Application.Abstractions.Services;
using System.Linq;

public sealed class PrometheusQueryService : ValraVan.Application.Abstractions.Services.IMetricsQueryService
{
    private System.Net.Http.IHttpClientFactory _httpClientFactory;
    private Microsoft.Extensions.Logging.ILogger<PrometheusQueryService> _logger;
    private readonly string _prometheusUrl;
    private readonly string _lokiUrl;
    private readonly string _grafanaUrl;

    public PrometheusQueryService(IHttpClientFactory httpClientFactory, Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<PrometheusQueryService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _prometheusUrl = ObservabilityUrlPolicy.GetConfiguredUrl(configuration, "Observability:PrometheusUrl");
        _lokiUrl = ObservabilityUrlPolicy.GetConfiguredUrl(configuration, "Observability:LokiUrl");
        _grafanaUrl = ObservabilityUrlPolicy.GetConfiguredUrl(configuration, "Observability:GrafanaUrl");
    }

    /// <summary>
    /// Counts targets from the instant query up, where each result's value is a pair of timestamp
    /// and sample string, and a sample of "1" counts as up. Absent JSON properties or any other
    /// failure go to the catch, which returns an unhealthy "0 of 0 targets up" summary.
    /// </summary>
    public async Task<ValraVan.Application.Abstractions.Services.HealthSummary> GetHealthAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_prometheusUrl))
            return new ValraVan.Application.Abstractions.Services.HealthSummary("unhealthy", System.DateTime.UtcNow, "0 of 0 targets up");

        try
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = System.TimeSpan.FromSeconds(5);

            var response = await client.GetAsync(_prometheusUrl + "/api/v1/query?query=up", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ValraVan.Application.Abstractions.Services.HealthSummary("unhealthy", System.DateTime.UtcNow, "0 of 0 targets up");

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var root = ValraVan.SharedKernel.SafeJson.Parse(json).RootElement;
            var data = root.GetProperty("data");
            var result = data.GetProperty("result");

            int healthy = 0;
            int total = 0;
            foreach (var item in result.EnumerateArray())
            {
                var value = item.GetProperty("value");
                var upStr = value[1].GetString();
                if (upStr == "1") healthy++;
                total++;
            }

            // maps to contract: healthy, degraded, unhealthy
            var status = DeriveStatus(healthy, total);
            // An empty result array leaves both counts at 0, and DeriveStatus treats 0 of 0 as
            // "healthy".
            return new ValraVan.Application.Abstractions.Services.HealthSummary(status, System.DateTime.UtcNow, $"{healthy} of {total} targets up");
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query Prometheus for health");
            return new ValraVan.Application.Abstractions.Services.HealthSummary("unhealthy", System.DateTime.UtcNow, "0 of 0 targets up");
        }
    }

    public async Task<string> GetTargetsJsonAsync(CancellationToken ct)
    {
        var content = await GetAsync("/api/v1/targets", TimeSpan.FromSeconds(10), "Failed to fetch Prometheus targets", ct).ConfigureAwait(false);
        // Address-and-port URLs in the targets JSON are redacted before it is returned, and a null
        // from GetAsync is passed on as null.
        return content is null ? null : PrometheusTargetsSanitizer.SanitizeTargetsResponse(content);
    }

    public async Task<string> QueryAsync(string query, string time, CancellationToken ct)
    {
        var path = $"/api/v1/query?query={System.Uri.EscapeDataString(query)}";
        // time is escaped and added only when it is non-empty; without it Prometheus evaluates the
        // query at its own current time.
        if (!string.IsNullOrEmpty(time))
            path += $"&time={System.Uri.EscapeDataString(time)}";

        return await GetAsync(path, TimeSpan.FromSeconds(10), "Failed to query Prometheus metrics", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Range query against Prometheus (<c>/api/v1/query_range</c>). Defaults the window to the
    /// last hour when the caller supplies neither bound.
    /// </summary>
    public async Task<string> QueryRangeAsync(
        string query,
        string start,
        string rangeEnd,
        string stepInterval,
        CancellationToken ct)
    {
        // Bounds are Unix seconds, not Loki's nanoseconds. Each null bound gets its default on its
        // own, so a caller who gives only start gets the range from start to now.
        var end = rangeEnd ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var begin = start ?? DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

        var path = $"/api/v1/query_range?query={System.Uri.EscapeDataString(query)}&start={System.Uri.EscapeDataString(begin)}&end={System.Uri.EscapeDataString(end)}&step={System.Uri.EscapeDataString(stepInterval)}";
        return await GetAsync(path, TimeSpan.FromSeconds(30), "Failed to query Prometheus range metrics", ct).ConfigureAwait(false);
    }

    public async Task<string> GetAlertsJsonAsync(CancellationToken ct)
        => await GetAsync("/api/v1/alerts", TimeSpan.FromSeconds(10), "Failed to fetch Prometheus alerts", ct).ConfigureAwait(false);

    /// <summary>
    /// With no timeout passed, the client keeps HttpClient's default timeout of 100 seconds.
    /// </summary>
    public async Task<string> GetAlertRulesJsonAsync(CancellationToken ct)
        => await GetAsync("/api/v1/rules", null, "Failed to fetch Prometheus alert rules", ct).ConfigureAwait(false);

    /// <summary>
    /// Creates a new factory client for each call and sets the timeout only when one is given.
    /// Every failure becomes null after failureMessage is logged as the warning's Reason. Because
    /// the catch takes all exceptions, cancellation through ct also gives null instead of throwing.
    /// </summary>
    private async Task<string> GetAsync(string path, TimeSpan? timeout, string failureMessage, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_prometheusUrl))
            return null;

        try
        {
            var client = _httpClientFactory.CreateClient();
            if (timeout is { } t) client.Timeout = t;

            var response = await client.GetAsync(_prometheusUrl + path, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "{Reason}", failureMessage);
            return null;
        }
    }

    /// <summary>
    /// Health summary for the observability stack.
    /// Each component URL comes from Observability:{Component}Url config; if not configured, reports "unconfigured".
    /// </summary>
    public async Task<StackHealthSummary> GetStackHealthAsync(CancellationToken ct)
    {
        // The three checks share this one client with its 5-second timeout and run one after
        // another. If every component hangs, the call can take up to roughly 15 seconds.
        var client = _httpClientFactory.CreateClient();
        client.Timeout = System.TimeSpan.FromSeconds(5);

        var components = new List<ComponentHealth>();

        // Check Prometheus (/-/ready endpoint)
        var prometheus = await CheckComponentHealthAsync(client, "prometheus", _prometheusUrl, "/-/ready", ct).ConfigureAwait(false);
        components.Add(prometheus);

        // Check Loki (/ready endpoint)
        var loki = await CheckComponentHealthAsync(client, "loki", _lokiUrl, "/ready", ct).ConfigureAwait(false);
        components.Add(loki);

        // Check Grafana (/api/health endpoint)
        var grafana = await CheckComponentHealthAsync(client, "grafana", _grafanaUrl, "/api/health", ct).ConfigureAwait(false);
        components.Add(grafana);

        // Unconfigured components do not count as healthy. With Prometheus and Grafana healthy and
        // Loki unconfigured the count is 2 of 3, which gives "degraded".
        var healthyCount = components.Count(c => c.Status == "healthy");
        var status = DeriveStatus(healthyCount, components.Count);

        return new StackHealthSummary(status, System.DateTime.UtcNow, components);
    }

    /// <summary>
    /// Equal counts give "healthy", a healthy count above zero but below the total gives
    /// "degraded", and zero gives "unhealthy"; so 3 of 5 is degraded and 0 of 4 is unhealthy.
    /// </summary>
    private static string DeriveStatus(int healthyCount, int totalCount)
    {
        if (healthyCount == totalCount) return "healthy";
        if (healthyCount > 0) return "degraded";
        return "unhealthy";
    }

    /// <summary>
    /// An empty url gives "unconfigured" with a -1 duration and no status code, and no request is
    /// sent. Any HTTP response is recorded with its status code and its elapsed milliseconds
    /// rounded to two places. An exception, including a timeout or cancellation, gives "unhealthy"
    /// with -1 and no status code.
    /// </summary>
    private async Task<ComponentHealth> CheckComponentHealthAsync(
        System.Net.Http.HttpClient client,
        string name,
        string url,
        string healthPath,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url))
        {
            return new ComponentHealth(name, "unconfigured", null, -1, null);
        }

        var start = System.DateTime.UtcNow;
        try
        {
            var response = await client.GetAsync(url + healthPath, ct).ConfigureAwait(false);
            var duration = (System.DateTime.UtcNow - start).TotalMilliseconds;
            var status = response.IsSuccessStatusCode ? "healthy" : "unhealthy";
            return new ComponentHealth(name, status, url, System.Math.Round(duration, 2), (int)response.StatusCode);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Health check failed for {Component}", name);
            return new ComponentHealth(name, "unhealthy", url, -1, null);
        }
    }
}
