using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// UI-facing read model for an inbox row (list and detail). The <see cref="ContentJson"/> document
/// is owned by the caller and must be disposed.
/// </summary>
public sealed record UiInboxItem
{
    /// <summary>
    /// Unique identifier for the inbox item.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Title of the inbox item.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Optional summary of the inbox item.
    /// </summary>
    public string? Summary { get; init; }

    /// <summary>
    /// Status of the inbox item (e.g., "Pending", "Resolved", etc.).
    /// </summary>
    public string Status { get; init; } = "Pending";

    /// <summary>
    /// Priority of the inbox item (e.g., "Normal", "Elevated", etc.).
    /// </summary>
    public string Priority { get; init; } = "Normal";

    /// <summary>
    /// Content type of the inbox item (e.g., "generic", "notification", etc.).
    /// </summary>
    public string ContentType { get; init; } = "generic";

    /// <summary>
    /// Category of the inbox item (e.g., "task", "message", etc.).
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// Source of the inbox item (e.g., "workflow", "system", etc.).
    /// </summary>
    public string? Source { get; init; }

    /// <summary>
    /// Tags associated with the inbox item.
    /// </summary>
    public List<string> Tags { get; init; } = [];

    /// <summary>
    /// Security flags associated with the inbox item.
    /// </summary>
    public List<string> SecurityFlags { get; init; } = [];

    /// <summary>
    /// JSON content of the inbox item.
    /// </summary>
    public JsonDocument? ContentJson { get; init; }

    /// <summary>
    /// JSON presentation of the inbox item.
    /// </summary>
    public string? PresentedJson { get; init; }

    /// <summary>
    /// Escalation level for the inbox item.
    /// </summary>
    public int EscalationLevel { get; init; }

    /// <summary>
    /// Count of occurrences for the inbox item.
    /// </summary>
    public int OccurrenceCount { get; init; } = 1;

    /// <summary>
    /// Timestamp when the inbox item was created.
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Timestamp when the inbox item was resolved (if applicable).
    /// </summary>
    public DateTime? ResolvedAt { get; init; }

    /// <summary>
    /// Timestamp until which the inbox item is deferred (if applicable).
    /// </summary>
    public DateTime? DeferredUntil { get; init; }

    /// <summary>
    /// Timestamp when the inbox item expires (if applicable).
    /// </summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>
    /// Indicates if the item is new since last seen.
    /// </summary>
    public bool IsNewSinceSeen { get; init; }

    /// <summary>
    /// Indicates if the item has unseen activity.
    /// </summary>
    public bool HasUnseenActivity { get; init; }

    /// <summary>
    /// Indicates if the item is an activity item.
    /// </summary>
    public bool IsActivity { get; init; }

    /// <summary>
    /// Identifier of the user who resolved the item (if applicable).
    /// </summary>
    public string? ResolvedBy { get; init; }

    /// <summary>
    /// Identifier of the parent item (for nested or follow-up items).
    /// </summary>
    public Guid? ParentItemId { get; init; }

    /// <summary>
    /// Correlation identifier for grouping related items.
    /// </summary>
    public string? CorrelationId { get; init; }

    /// <summary>
    /// Suggested operation for the inbox item.
    /// </summary>
    public string? SuggestedOperation { get; init; }

    /// <summary>
    /// Actions offered for the inbox item.
    /// </summary>
    public IReadOnlyList<UiInboxAction> OfferedActions { get; init; } = [];

    /// <summary>
    /// Parameters associated with the inbox item's operation.
    /// </summary>
    public IReadOnlyDictionary<string, string>? OperationParameters { get; init; }

    /// <summary>
    /// URL to navigate to related with the inbox item.
    /// </summary>
    public string? SourceUrl { get; init; }

    /// <summary>
    /// Count of child items (for aggregate roots).
    /// </summary>
    public int AggregateChildCount { get; init; }

    /// <summary>
    /// Aggregate key identifying the parent aggregate row.
    /// </summary>
    public string? AggregateKey { get; init; }

    /// <summary>
    /// Visibility owner (null for shared queue items).
    /// </summary>
    public string? UserId { get; init; } = string.Empty;

    /// <summary>
    /// Canonical workflow instance id.
    /// </summary>
    public Guid? WorkflowInstanceId { get; init; }

    /// <summary>
    /// Canonical step instance id.
    /// </summary>
    public Guid? WorkflowStepInstanceId { get; init; }

    /// <summary>
    /// Normalized, lower‑cased tag names for server-side filtering.
    /// </summary>
    public string[] CanonicalTags { get; init; } = [];

    /// <summary>
    /// Workflow actor targets captured at creation time (<c>user:&lt;id&gt;</c>,
    /// <c>group-member:&lt;id&gt;</c>) for ownership-aware UI queries.
    /// </summary>
    public string[] ApproverTargets { get; init; } = [];
}
