namespace ValraVan.Application.Abstractions.Services;

/// <summary>
/// Service for querying observability metrics (Prometheus).
/// </summary>
public interface IMetricsQueryService
{
    /// <summary>
    /// Global health summary: wraps Prometheus service-reachability probes and AlertManager alerts.
    /// </summary>
    Task<HealthSummary> GetHealthAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns raw Prometheus targets JSON.
    /// </summary>
    Task<string> GetTargetsJsonAsync(CancellationToken ct = default);

    /// <summary>
    /// Executes a PromQL query.
    /// </summary>
    Task<string> QueryAsync(string query, string? time = null, CancellationToken ct = default);
    
    /// <summary>
    /// Executes a PromQL range query.
    /// </summary>
    Task<string> QueryRangeAsync(string query, string start, string rangeEnd, string stepInterval = "15s", CancellationToken ct = default);
    
    /// <summary>
    /// Gets current alerts.
    /// </summary>
    Task<string> GetAlertsJsonAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets configured Prometheus alerting rules (from the rule_files on disk).
    /// </summary>
    Task<string> GetAlertRulesJsonAsync(CancellationToken ct = default);

    /// <summary>
    /// Per-component reachability for the Observability page stack panel.
    /// MCP server responses include MCP handshake + tool enumeration on top of /health.
    /// </summary>
    Task<StackHealthSummary> GetStackHealthAsync(CancellationToken ct = default);
}

/// <summary>
/// Service for querying logs (Loki).
/// </summary>
public interface ILogQueryService
{
    /// <summary>
    /// Executes a LogQL query.
    /// </summary>
    Task<string> QueryAsync(string query, int limit = 100, string? start = null, string? rangeEnd = null, CancellationToken ct = default);
    
    /// <summary>
    /// Gets available log labels.
    /// </summary>
    Task<string> GetLabelsJsonAsync(CancellationToken ct = default);
}
