namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for inbox_items. Table default schema is the PostgreSQL instance Database (V1.13.7).
/// Named Entity to avoid clash with the runtime DTO.
/// </summary>
public class InboxItemEntity
{
    public Guid Id { get; set; }

    public string TenantId { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public string? SourceId { get; set; }

    /// <summary>Correlation bond spanning the items of one activity — never a trace id (1.4, Task 7.7).</summary>
    public string? CorrelationId { get; set; }

    public string ContentType { get; set; } = "generic";

    public string Title { get; set; } = string.Empty;

    public string? Summary { get; set; }

    public string ContentJson { get; set; } = "{}";

    public string Priority { get; set; } = "medium";

    public string Status { get; set; } = "pending";

    public int EscalationLevel { get; set; }

    /// <summary>
    /// 7200 seconds is two hours before the item becomes due for escalation when ingest supplies no
    /// other value.
    /// </summary>
    public int EscalationTtlSec { get; set; } = 7200;

    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Null and an empty array are both possible here, unlike CanonicalTags, which always starts as
    /// an empty array.
    /// </summary>
    public string[]? SecurityFlags { get; set; }

    public DateTime? ResolvedAt { get; set; }

    public string? ResolvedBy { get; set; }

    public string? ResolutionNote { get; set; }

    // ── IInblockHub additions ─────────────────────────────────────────────

    /// <summary>Canonical semantic tags — filterable, sortable. Built-ins + extension namespaces.</summary>
    public string[] CanonicalTags { get; set; } = Array.Empty<string>();

    /// <summary>Free-text post-resolve category, e.g. "JWT Expiration Loop during Refactor". No FK.</summary>
    public string? Category { get; set; }

    public string? SuggestedAction { get; set; }

    public string[]? Tags { get; set; }

    public string? AckedBy { get; set; }

    public DateTime? AckedAt { get; set; }

    /// <summary>SLA-based expiry: NOW() + interval at ingest. NULL = no expiry.</summary>
    public DateTime? DeferredUntil { get; set; }

    /// <summary>
    /// Paired with DeferredUntil; nothing in this class keeps the two set or cleared together.
    /// </summary>
    public string? DeferredBy { get; set; }

    public string? Resolution { get; set; }

    /// <summary>
    /// Kept apart from ResolutionNote above; both columns exist and neither is derived from the
    /// other.
    /// </summary>
    public string? ResolutionNotes { get; set; }

    public string? ReopenedBy { get; set; }

    public string? ReopenReason { get; set; }

    /// <summary>
    /// Starts empty rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public string[] ApproverTargets { get; set; } = Array.Empty<string>();

    /// <summary>Inbox domain Experience link — ON DELETE RESTRICT.</summary>
    public Guid? ExperienceId { get; set; }

    // ── V1.12.8 triage operation contract (first-class snake_case columns) ──

    public string? SuggestedOperation { get; set; }

    /// <summary>
    /// Raw JSON text; no parsing or shape check happens at this level.
    /// </summary>
    public string? OperationParametersJson { get; set; }

    public string? AggregateKey { get; set; }

    public string? UnitOfWork { get; set; }

    public string? SourceUrl { get; set; }

    public Guid? WorkflowInstanceId { get; set; }

    public Guid? WorkflowStepInstanceId { get; set; }

    /// <summary>
    /// Starts at 1 because the row itself is the first occurrence; repeats are counted on top of
    /// that.
    /// </summary>
    public int OccurrenceCount { get; set; } = 1;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>Lifecycle write counter — table DEFAULT 0 (M92).</summary>
    public long LifecycleSequence { get; set; }

    /// <summary>Remote source's updated timestamp (M92 reconciler).</summary>
    public DateTime? RemoteUpdatedAt { get; set; }

    /// <summary>Remote source version/etag (M92 reconciler).</summary>
    public string? RemoteVersion { get; set; }

    /// <summary>When the reconciler last compared this row to the remote source.</summary>
    public DateTime? LastReconciledAt { get; set; }

    /// <summary>Structural parent link — ON DELETE SET NULL.</summary>
    public Guid? ParentItemId { get; set; }

    /// <summary>Loose cross-source links as UUID array (GIN indexed).</summary>
    public Guid[]? RelatedItemIds { get; set; }

    // ── IInboxItemPresentation (host-owned; not part of EventBag YAML) ──

    public string? PresentedJson { get; set; }

    /// <summary>
    /// Zero on a new row, before any presenter has filled PresentedJson.
    /// </summary>
    public int PresenterVersion { get; set; }
}
