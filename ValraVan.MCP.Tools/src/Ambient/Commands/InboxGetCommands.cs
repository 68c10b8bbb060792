/*
 * Declares immutable records for asking for one inbox item by its Id and for the reply carrying
 * that item's fields, with Content held as optional raw JSON.
 */
using System.Text.Json;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public record InboxGetRequest(string Id);

/// <summary>
/// Record equality compares CanonicalTags by list reference, not by the tags it holds.
/// </summary>
public record InboxGetResponse(
    string Id,
    string Title,
    string Summary,
    string Status,
    string Priority,
    string Source,
    string ContentType,
    JsonElement? Content,
    DateTime CreatedAt,
    string? CorrelationId,
    string? AggregateKey,
    int AggregateChildCount,
    bool WorkflowBound,
    DateTime? DeferredUntil,
    DateTime? ExpiresAt,
    int OccurrenceCount,
    int EscalationLevel,
    string? SourceUrl,
    string? SuggestedOperation,
    IReadOnlyList<string> CanonicalTags,
    string? Category,
    string? ResolvedBy,
    DateTime? ResolvedAt);
