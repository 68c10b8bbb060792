/*
 * Exposes read-only diagnostics over HTTP by passing requests to a metrics query service and a log
 * query service. Most endpoints forward the service's raw JSON string unchanged, and a null result
 * becomes a 503 problem response titled after the backend it stands for. Query-taking endpoints
 * reject oversized query text before any service call. The class requires an authenticated caller,
 * the health endpoint opts out of that, and every other endpoint additionally needs the AdminOnly
 * policy.
 */
using ValraVan.Application.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/diagnostics")]
[Authorize]
public sealed class DiagnosticsController : ControllerBase
{
    private readonly IMetricsQueryService _metrics;
    private readonly ILogQueryService _logs;

    /// <summary>
    /// Shared cap on query text for the instant, range and log queries; the error messages repeat
    /// 2000 literally, so a change here must also change those strings.
    /// </summary>
    private const int MaxQueryLength = 2000;

    public DiagnosticsController(IMetricsQueryService metrics, ILogQueryService logs)
    {
        _metrics = metrics;
        _logs = logs;
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level Authorize, so only this endpoint answers callers
    /// without credentials.
    /// </summary>
    [HttpGet("health")]
    [AllowAnonymous]
    public async Task<IActionResult> GetHealth(CancellationToken ct)
    {
        // The summary is returned as an object for normal serialization, not as passthrough JSON,
        // and has no null check.
        var summary = await _metrics.GetHealthAsync(ct);
        return Ok(summary);
    }

    [HttpGet("targets")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetTargets(CancellationToken ct)
    {
        var json = await _metrics.GetTargetsJsonAsync(ct);
        // Null from the service is read as the metrics backend being unreachable, so it maps to
        // 503 rather than an empty 200.
        if (json is null)
            return Problem(title: "Prometheus unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
        return Content(json, "application/json");
    }

    [HttpGet("metrics")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetMetrics(
        [FromQuery] string query = "up",
        [FromQuery] string? time = null,
        CancellationToken ct = default)
    {
        // Checked before the service call, so a query longer than 2000 characters never reaches
        // the backend and gets a 400.
        if (query.Length > MaxQueryLength)
            return Problem("Query must not exceed 2000 characters.", statusCode: 400, title: "Query too long");
        var json = await _metrics.QueryAsync(query, time, ct);
        if (json is null)
            return Problem(title: "Prometheus unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
        return Content(json, "application/json");
    }

    [HttpGet("metrics/range")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetMetricsRange(
        [FromQuery] string query = "up",
        [FromQuery] string? start = null,
        [FromQuery] string? end = null,
        [FromQuery] string step = "15s",
        CancellationToken ct = default)
    {
        if (query.Length > MaxQueryLength)
            return Problem("Query must not exceed 2000 characters.", statusCode: 400, title: "Query too long");
        // Null start and end values are forwarded unchanged; step defaults to 15s when the caller
        // omits it.
        var json = await _metrics.QueryRangeAsync(query, start, end, step, ct);
        if (json is null)
            return Problem(title: "Prometheus unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
        return Content(json, "application/json");
    }

    [HttpGet("logs")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string query = "{job=~\".+\"}",
        [FromQuery] int limit = 100,
        [FromQuery] string? start = null,
        [FromQuery] string? end = null,
        CancellationToken ct = default)
    {
        // Clamping keeps the requested row count between 1 and 5000, for example 0 or -5 become 1
        // and 20000 becomes 5000.
        limit = Math.Clamp(limit, 1, 5000);
        if (query.Length > MaxQueryLength)
            return Problem("Query must not exceed 2000 characters.", statusCode: 400, title: "Query too long");
        var json = await _logs.QueryAsync(query, limit, start, end, ct);
        // Same null-to-503 mapping as the metrics endpoints, but the problem title names the log
        // backend.
        if (json is null)
            return Problem(title: "Loki unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
        return Content(json, "application/json");
    }

    [HttpGet("logs/labels")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetLogLabels(CancellationToken ct)
    {
        var json = await _logs.GetLabelsJsonAsync(ct);
        if (json is null)
            return Problem(title: "Loki unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
        return Content(json, "application/json");
    }

    [HttpGet("alerts")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetAlerts(CancellationToken ct)
    {
        var json = await _metrics.GetAlertsJsonAsync(ct);
        if (json is null)
            return Problem(title: "Prometheus unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
        return Content(json, "application/json");
    }

    [HttpGet("alerts/rules")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetAlertRules(CancellationToken ct)
    {
        var json = await _metrics.GetAlertRulesJsonAsync(ct);
        if (json is null)
            return Problem(title: "Prometheus unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
        return Content(json, "application/json");
    }

    [HttpGet("stack")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetStackHealth(CancellationToken ct)
    {
        // Unlike the passthrough endpoints, this summary goes through Ok and normal serialization
        // and is not checked for null.
        var summary = await _metrics.GetStackHealthAsync(ct);
        return Ok(summary);
    }
}
