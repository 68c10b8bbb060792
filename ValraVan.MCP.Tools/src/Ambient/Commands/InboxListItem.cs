namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>List item — lightweight projection.</summary>
public record InboxListItem(
    string Id,
    string Title,
    string Summary,
    string Status,
    string Priority,
    string Source,
    string? ContentType,
    DateTime CreatedAt,
    string? CorrelationId,
    string? AggregateKey,
    int AggregateChildCount,
    string? SuggestedOperation,
    string? Category);
