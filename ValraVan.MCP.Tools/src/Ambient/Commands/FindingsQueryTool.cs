/*
 * Exposes a read-only MCP tool that gathers the findings for a focus. It loads every stored cursor
 * for the focus key, deserializes each cursor's JSON into FocusCursorData and flattens the
 * findings into one list, tagging each finding with the actor that owns the cursor. An optional
 * status filter is matched case-insensitively. Both results and errors are returned as serialized
 * strings through SemanticToolResponse rather than thrown.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Query findings from a focus.
/// </summary>
[Authorize]
[McpServerToolType]
public class FindingsQueryTool
{
    private readonly IFocusCursorStore _cursorStore;

    public FindingsQueryTool(IFocusCursorStore cursorStore)
    {
        _cursorStore = cursorStore ?? throw new ArgumentNullException(nameof(cursorStore));
    }

    [McpServerTool(Title = "FocusFindings", ReadOnly = true)]
    [Description(@"Query findings from a focus exploration.
Returns all findings (or filtered by status) across all cursors.
Use after a phase completes to gather context for the next phase.

Examples:
- focus_findings('my-focus') - All findings
- focus_findings('my-focus', status='Open') - Only open findings
- focus_findings('my-focus', status='Accepted') - Only accepted findings

Statuses: Open, Accepted, Deferred, Dismissed

Returns: FocusKey, Count, Findings list")]
    public async Task<string> focus_findings(
        [Description("Focus key to query findings from")] string focusKey,
        [Description("Filter by status: Open, Accepted, Deferred, Dismissed. Null = all")] string? status = null,
        CancellationToken ct = default)
    {
        // A blank key is rejected before the store is touched, and the caller gets an error
        // response rather than an exception.
        if (string.IsNullOrWhiteSpace(focusKey))
            return SemanticToolResponse.Error("focusKey is required");

        try
        {
            var allCursors = await _cursorStore.GetAllCursorsAsync(focusKey, ct).ConfigureAwait(false);

            var findings = new List<object>();
            // Each entry pairs an actor id with that actor's raw cursor JSON, and the actor id is
            // copied onto every finding so callers can see which cursor it came from.
            foreach (var (actorId, jsonData) in allCursors)
            {
                FocusCursorData? cursor;
                // A cursor that fails to parse is dropped, so one bad entry does not fail the
                // whole query, and the count covers only readable cursors.
                try
                {
                    cursor = JsonSerializer.Deserialize<FocusCursorData>(jsonData, SafeJson.CamelCase);
                }
                catch
                {
                    continue; // Skip corrupt cursor data
                }

                if (cursor?.Findings is not null)
                {
                    foreach (var f in cursor.Findings)
                    {
                        // A null status keeps every finding; otherwise case is ignored, so 'open'
                        // matches 'Open'. An unrecognised status yields an empty list, not an
                        // error.
                        if (status is null || f.Status.Equals(status, StringComparison.OrdinalIgnoreCase))
                        {
                            findings.Add(new
                            {
                                id = f.Id,
                                actorId = actorId,
                                content = f.Content,
                                status = f.Status,
                                voteScore = f.VoteScore,
                                createdAt = f.CreatedAt
                            });
                        }
                    }
                }
            }

            return SemanticToolResponse.Ok(new
            {
                focusKey,
                count = findings.Count,
                findings
            });
        }
        catch (Exception ex)
        {
            // A store failure or a cancellation reaches this point and is returned as an error
            // response carrying the exception message.
            return SemanticToolResponse.Error($"Failed to query findings: {ex.Message}");
        }
    }
}
