/*
 * Serves admin-only audit log queries and exports from the UI audit service. Both actions clamp
 * the limit to 1–10000 and pick one filter. The actor filter wins when given. Otherwise an action
 * is used if it parses case-insensitively as UiAuditAction, and if neither applies the most recent
 * events are returned. Export writes the chosen events either as JSON or as CSV built by hand. In
 * the CSV, each text cell goes through the Csv helper for formula-prefixing and quoting.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Audit log query API.
/// </summary>
[ApiController]
[Route("api/audit")]
[Authorize]
public sealed class AuditController : ControllerBase
{
    private readonly IUiAuditService _audit;

    public AuditController(IUiAuditService auditService)
    {
        _audit = auditService;
    }

    /// <summary>
    /// Query audit events with filters.
    /// </summary>
    [HttpGet]
    [Authorize(Roles = "admin,ValraVan-admin")]
    public async Task<IActionResult> Query(
        [FromQuery] string? actor,
        [FromQuery] string? action,
        [FromQuery] int limit = 100,
        CancellationToken ct = default)
    {
        // A limit of 0 or less becomes 1, and a limit of 50000 becomes 10000.
        limit = Math.Clamp(limit, 1, 10000);

        // When both actor and action are supplied, only the actor filter applies.
        if (actor is not null)
        {
            var events = await _audit.GetByActorAsync(actor, limit: limit, ct: ct);
            return Ok(events);
        }

        // An action string that does not parse, such as "bogus", falls through to recent events
        // instead of returning an error.
        if (action is not null && Enum.TryParse<UiAuditAction>(action, true, out var auditAction))
        {
            var events = await _audit.GetByActionAsync(auditAction, limit: limit, ct: ct);
            return Ok(events);
        }

        var recent = await _audit.GetRecentAsync(limit, ct);
        return Ok(recent);
    }

    /// <summary>Export audit events (CSV or JSON) for SOX/GDPR compliance (admin only).</summary>
    [HttpGet("export")]
    [Authorize(Roles = "admin,ValraVan-admin")]
    public async Task<IActionResult> Export(
        [FromQuery] string format = "csv",
        [FromQuery] string? actor = null,
        [FromQuery] string? action = null,
        [FromQuery] int limit = 10000,
        CancellationToken ct = default)
    {
        limit = Math.Clamp(limit, 1, 10000); // Cap exports at 10k rows.

        IReadOnlyList<UiAuditEvent> events;
        if (actor is not null)
        {
            events = await _audit.GetByActorAsync(actor, limit: limit, ct: ct);
        }
        else if (action is not null && Enum.TryParse<UiAuditAction>(action, true, out var auditAction))
        {
            events = await _audit.GetByActionAsync(auditAction, limit: limit, ct: ct);
        }
        else
        {
            events = await _audit.GetRecentAsync(limit, ct);
        }

        // The UTC timestamp uses the invariant culture in the yyyyMMdd-HHmmss format and appears
        // only in the download file name.
        var ts = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);

        // Any format value other than "json", in any letter case, produces CSV, including
        // unrecognised values.
        if (string.Equals(format, "json", StringComparison.OrdinalIgnoreCase))
        {
            return File(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(events), "application/json", $"audit-export-{ts}.json");
        }

        var sb = new System.Text.StringBuilder();
        // The header's column order must match the order of the Append calls below.
        sb.AppendLine("timestamp,action,outcome,actor_id,actor_type,resource_type,resource_id,operation");
        foreach (var evt in events)
        {
            // The timestamp uses the round-trip "O" format and skips Csv because it never starts
            // with a formula character or contains a comma.
            sb.Append(evt.Timestamp.ToString("O")).Append(',')
              .Append(Csv(evt.Action)).Append(',')
              .Append(Csv(evt.Outcome)).Append(',')
              .Append(Csv(evt.ActorId)).Append(',')
              .Append(Csv(evt.ActorType)).Append(',')
              .Append(Csv(evt.ResourceType)).Append(',')
              .Append(Csv(evt.ResourceId)).Append(',')
              .Append(Csv(evt.Operation))
              .AppendLine();
        }

        return File(System.Text.Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", $"audit-export-{ts}.csv");
    }

    private static string Csv(string? value)
    {
        // Null and empty values both become an empty cell.
        if (string.IsNullOrEmpty(value)) return "";
        // Guard against CSV formula injection: prefix leading formula-trigger chars
        // (spreadsheet apps interpret a cell starting with = + - @ as a formula).
        var safe = value;
        // For example, "=SUM(A1)" becomes "'=SUM(A1)" and "-5" becomes "'-5", so spreadsheets show
        // them as text.
        if (safe.Length > 0 && (safe[0] is '=' or '+' or '-' or '@'))
        {
            safe = "'" + safe;
        }
        // The cell is wrapped in quotes when it contains a comma, quote or newline, and inner
        // quotes are doubled. For example, a"b,c is written as "a""b,c".
        return safe.Contains(',') || safe.Contains('"') || safe.Contains('\n')
            ? $"\"{safe.Replace("\"", "\"\"")}\""
            : safe;
    }
}
