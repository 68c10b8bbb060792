using ValraVan.Application.Abstractions.Inbox;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public sealed partial class InboxGetCommandTool
{
    /// <summary>
    /// Projects a visible item to the tool response; the content JSON is cloned so it outlives
    /// the item's document, and WorkflowBound tells whether a workflow instance owns the row.
    /// </summary>
    private static InboxGetResponse Map(InboxItem item) => new(
        item.Id,
        item.Title,
        item.Summary ?? string.Empty,
        item.Status,
        item.Priority,
        item.Source,
        item.ContentType,
        item.ContentJson?.RootElement.Clone(),
        item.CreatedAt,
        item.CorrelationId,
        item.AggregateKey,
        item.AggregateChildCount,
        item.WorkflowInstanceId.HasValue,
        item.DeferredUntil,
        item.ExpiresAt,
        item.OccurrenceCount,
        item.EscalationLevel,
        item.SourceUrl,
        item.SuggestedOperation,
        item.CanonicalTags,
        item.Category,
        item.ResolvedBy,
        item.ResolvedAt);
}
