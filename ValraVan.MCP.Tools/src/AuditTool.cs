/*
 * Exposes one MCP tool, audit, that reads events from the injected IAuditLogger and returns them
 * as camel-case JSON strings. The public method parses the optional date strings to UTC, clamps
 * the limit, refuses a date window for the recent operation, and then switches on the lower-cased
 * op name to one of four private query helpers. Each helper checks its own required argument,
 * calls the matching logger query, and wraps the events shaped by FormatEvents in a success
 * envelope. Failure paths, including caught exceptions, go through Error and come back as a JSON
 * object with success false and a message.
 */
using System.ComponentModel;
using ValraVan.Application.Audit;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using ValraVan.SharedKernel;



namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// MCP tools for querying audit logs.
/// </summary>
[Authorize]
[McpServerToolType]
public class AuditTool
{
    /// <summary>
    /// The audit store that all four query operations read from; the diagnostic logger below only
    /// records calls and failures.
    /// </summary>
    private readonly IAuditLogger _auditLogger;
    private readonly ILogger<AuditTool> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="AuditTool"/> class.
    /// </summary>
    /// <param name="auditLogger">Destination audit logger.</param>
    /// <param name="logger">Diagnostic logger.</param>
    public AuditTool(IAuditLogger auditLogger, ILogger<AuditTool> logger)
    {
        _auditLogger = auditLogger;
        _logger = logger;
    }

    /// <summary>
    /// Query audit logs for system activity tracking and compliance.
    /// </summary>
    [McpServerTool(Title = "Audit Log Query", ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(@"Query audit logs for system activity tracking and compliance.

Operations: recent, by_actor, by_resource, by_action

Examples:
- audit(op='recent', limit=50) - Get recent audit events
- audit(op='by_actor', actorId='user-123', limit=20) - Get events by user
- audit(op='by_resource', resourceType='experience', resourceId='exp-456') - Get events for a resource
- audit(op='by_action', action='Delete') - Get all delete operations")]
    public async Task<string> audit(
        [Description("Operation: recent, by_actor, by_resource, by_action")] string op,
        [Description("Actor ID for by_actor query")] string? actorId = null,
        [Description("Resource type for by_resource query")] string? resourceType = null,
        [Description("Resource ID for by_resource query (optional)")] string? resourceId = null,
        [Description("Action type for by_action query (e.g., Create, Delete, ToolInvocation)")] string? action = null,
        [Description("Start date filter (ISO 8601). Not supported by op='recent', which refuses it rather than ignoring it.")] string? fromDate = null,
        [Description("End date filter (ISO 8601). Not supported by op='recent'.")] string? toDate = null,
        [Description("Maximum results (default 50, max 100)")] int limit = 50)
    {
        try
        {
            _logger.LogInformation("Audit query: Op={Op}", op);

            DateTime? from = null, to = null;
            // A date string that fails DateTime.TryParse is treated as absent rather than
            // rejected, and a parsed value goes through ToUniversalTime, so a time with no offset
            // or kind is read as local time.
            if (!string.IsNullOrEmpty(fromDate) && DateTime.TryParse(fromDate, out var fd))
                from = fd.ToUniversalTime();
            if (!string.IsNullOrEmpty(toDate) && DateTime.TryParse(toDate, out var td))
                to = td.ToUniversalTime();

            // Out-of-range limits are pulled into 1 to 100, so 0 becomes 1, 500 becomes 100 and 50
            // stays 50.
            limit = Math.Clamp(limit, 1, 100);

            // recent() takes no date window, so a given one is refused rather than ignored.
            if (op.Equals("recent", StringComparison.OrdinalIgnoreCase) && (from.HasValue || to.HasValue))
                return Error("op='recent' does not filter by date — it returns the newest events. Use by_actor, by_resource or by_action, which do honour fromDate/toDate.");

            // Matching ignores case because op is lower-cased with the invariant culture, which
            // agrees with the OrdinalIgnoreCase check for recent just above.
            return op.ToLowerInvariant() switch
            {
                "recent" => await GetRecentAsync(limit).ConfigureAwait(false),
                "by_actor" => await GetByActorAsync(actorId, from, to, limit).ConfigureAwait(false),
                "by_resource" => await GetByResourceAsync(resourceType, resourceId, from, to, limit).ConfigureAwait(false),
                "by_action" => await GetByActionAsync(action, from, to, limit).ConfigureAwait(false),
                _ => Error($"Unknown operation: {op}. Valid: recent, by_actor, by_resource, by_action")
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Audit query failed: {Op}", op);
            // Only the sanitized message reaches the caller, while the full exception goes to the
            // diagnostic log on the previous line.
            return Error(ExceptionSanitizer.Sanitize(ex));
        }
    }

    private async Task<string> GetRecentAsync(int limit)
    {
        var events = await _auditLogger.GetRecentAsync(limit).ConfigureAwait(false);
        // count is the number of events the logger returned, not a total of all matching events.
        return JsonSerializer.Serialize(new
        {
            success = true,
            operation = "recent",
            count = events.Count,
            events = FormatEvents(events)
        }, SafeJson.CamelCase);
    }

    private async Task<string> GetByActorAsync(string? actorId, DateTime? from, DateTime? to, int limit)
    {
        // A null or empty actorId returns an error before the logger is queried.
        if (string.IsNullOrEmpty(actorId))
            return Error("actorId required for by_actor query");

        var events = await _auditLogger.GetByActorAsync(actorId, from, to, limit).ConfigureAwait(false);
        // actorId is echoed back so the caller can see which filter produced the events.
        return JsonSerializer.Serialize(new
        {
            success = true,
            operation = "by_actor",
            actorId,
            count = events.Count,
            events = FormatEvents(events)
        }, SafeJson.CamelCase);
    }

    private async Task<string> GetByResourceAsync(string? resourceType, string? resourceId, DateTime? from, DateTime? to, int limit)
    {
        // Only resourceType is required; a null resourceId is passed to the logger as is and
        // echoed back in the response.
        if (string.IsNullOrEmpty(resourceType))
            return Error("resourceType required for by_resource query");

        var events = await _auditLogger.GetByResourceAsync(resourceType, resourceId, from, to, limit).ConfigureAwait(false);
        return JsonSerializer.Serialize(new
        {
            success = true,
            operation = "by_resource",
            resourceType,
            resourceId,
            count = events.Count,
            events = FormatEvents(events)
        }, SafeJson.CamelCase);
    }

    private async Task<string> GetByActionAsync(string? action, DateTime? from, DateTime? to, int limit)
    {
        if (string.IsNullOrEmpty(action))
            return Error("action required for by_action query");

        // Parsing ignores case, so delete matches the Delete member, and Enum.TryParse also
        // accepts numeric strings; the error lists just the first ten enum names followed by an
        // ellipsis.
        if (!Enum.TryParse<AuditAction>(action, true, out var auditAction))
            return Error($"Invalid action: {action}. Valid: {string.Join(", ", Enum.GetNames<AuditAction>().Take(10))}...");

        var events = await _auditLogger.GetByActionAsync(auditAction, from, to, limit).ConfigureAwait(false);
        // The response carries the parsed enum's declared name rather than the raw input, so an
        // input of delete is echoed as Delete.
        return JsonSerializer.Serialize(new
        {
            success = true,
            operation = "by_action",
            action = auditAction.ToString(),
            count = events.Count,
            events = FormatEvents(events)
        }, SafeJson.CamelCase);
    }

    private static IEnumerable<object> FormatEvents(IReadOnlyList<AuditEvent> events)
    {
        // Select is lazy, so this projection runs when JsonSerializer enumerates it inside the
        // caller's Serialize call; enum values become strings through ToString, and actor and
        // resource are nested objects.
        return events.Select(e => new
        {
            id = e.Id,
            timestamp = e.Timestamp,
            action = e.Action.ToString(),
            outcome = e.Outcome.ToString(),
            actor = new { id = e.ActorId, type = e.ActorType.ToString() },
            resource = new { type = e.ResourceType, id = e.ResourceId },
            source = e.Source,
            operation = e.Operation,
            durationMs = e.DurationMs,
            error = e.ErrorMessage,
            description = e.Description
        });
    }

    /// <summary>
    /// Failures use the same serializer options as success responses, giving one uniform shape of
    /// success false plus an error string.
    /// </summary>
    private static string Error(string message) =>
        JsonSerializer.Serialize(new { success = false, error = message }, SafeJson.CamelCase);
}
