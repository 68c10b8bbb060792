using System.Text.Json;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// An item in the user inbox requiring their attention.
/// </summary>
public sealed class InboxItem
{
    /// <summary>
    /// Unique identifier for this inbox item.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Short summary (1-3 sentences) of what happened and what's needed.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Brief summary shown in the user's language.
    /// </summary>
    public string? Summary { get; init; }

    /// <summary>
    /// Category: "Approval", "Message", "Alert", "Notification", "Task", etc.
    /// </summary>
    public string Category { get; init; }

    /// <summary>
    /// Originating agent or service: "DailyShift", "Scanner", "Guardrail", "Proactive", etc.
    /// </summary>
    public string Source { get; init; }

    /// <summary>
    /// Status: "Pending", "Read", "Resolved", "Snoozed", "Escalated", "Expired".
    /// </summary>
    public string Status { get; init; } = "Pending";

    /// <summary>
    /// Structured content payload (agent-defined schema).
    /// May contain: type, toRenders, data, shape, document, etc.
    /// </summary>
    public JsonDocument ContentJson { get; init; }

    /// <summary>
    /// Reader-rendered output of vocabulary <see cref="ContentJson"/> for the
    /// item's <see cref="ContentType"/> at <see cref="PresenterVersion"/>.
    /// <c>null</c> when there are no renders (ordinary Task/Notification
    /// cards) or for ALL historical rows until the backfill stamps them —
    /// the Inbox card falls back to its hand-mapped per-type templates then
    /// (see ValraVan.Inbox.Presentation.FallbackPresenter).
    /// </summary>
    public string? PresentedJson { get; init; }

    /// <summary>Version of the vocabulary/pipeline that produced <see cref="PresentedJson"/>; 0 = not rendered (fallback path).</summary>
    public int PresenterVersion { get; init; } = 0;

    /// <summary>Escalation level of the item.</summary>
    public int EscalationLevel { get; init; }

    /// <summary>Priority: "Low", "Normal", "High", "Critical".</summary>
    public string Priority { get; init; } = "Normal";

    /// <summary>When the item was created.</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>When the item was resolved (null if not resolved).</summary>
    public DateTime? ResolvedAt { get; init; }

    /// <summary>Who resolved the item (user ID or "system").</summary>
    public string? ResolvedBy { get; init; }

    /// <summary>The user this item belongs to.</summary>
    public string UserId { get; init; } = string.Empty;

    /// <summary>Optional tags for filtering/categorization.</summary>
    public List<string> Tags { get; init; } = new();

    /// <summary>
    /// Defaults to "generic" rather than null, so an item built without a content type still
    /// matches a ContentType filter on "generic" and is not hit by an ExcludeContentTypes list
    /// unless "generic" is listed there.
    /// </summary>
    public string ContentType { get; init; } = "generic";
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate or add to it without a null check.
    /// </summary>
    public List<string> SecurityFlags { get; init; } = new();
    /// <summary>
    /// Starts at 1 because a newly built item counts as its own single occurrence; a value of 0
    /// would mean the item never happened.
    /// </summary>
    public int OccurrenceCount { get; init; } = 1;

    /// <summary>Canonical tags attached to this item.</summary>
    public string[] CanonicalTags { get; init; } = Array.Empty<string>();

    /// <summary>Targets that may approve this item.</summary>
    public string[] ApproverTargets { get; init; } = Array.Empty<string>();

    /// <summary>When a snoozed item's snooze expires (re-resurface).</summary>
    public DateTime? DeferredUntil { get; init; }

    /// <summary>When this item's action window closes. A Pending/Read item whose
    /// ExpiresAt has passed resolves as "Timeout" (deny/log &amp; advance — never
    /// Danger). Null = open until resolved (the default for human-initiated items).</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>True when a Read item has not been opened by its viewer in *this
    /// login session* — a transient, per-user rendering aid that clears on reload.
    /// GetInboxItemsAsync/GetInboxItemAsync annotate it; it is never stored (always
    /// false on construction). The page card highlights unseen items (surface-hover)
    /// without tracking selection; actions, search and sort treat it like Read.</summary>
    public bool IsNewSinceSeen { get; init; }

    /// <summary>True when this item, or any of its replies, is both Read by its
    /// viewer in this session AND not Resolved — material still awaiting them.
    /// Set as E001 is Read and sits under a Threads/Messages selection; the card
    /// overlays the '!' resolve pill on the expand toggle so the want-to-resolve
    /// item is visible. Never stored, per-user/session like IsNewSinceSeen.</summary>
    public bool HasUnseenActivity { get; init; }

    /// <summary>True when this item is conversational content (a message, or an
    /// ActionRequest play prompt) that belongs to the conversation-thread surface
    /// rather than the task list.  Stamped once at creation from the content
    /// shape; never stored explicitly and never changes after.</summary>
    public bool IsActivity { get; init; }

    /// <summary>The item this one directly answers within a conversation thread
    /// (chat reply / ActionRequest resolution).  A structural conversation
    /// property: query-expr <c>parent_item_id is nil|not nil</c> anchors on it.</summary>
    public Guid? ParentItemId { get; init; }

    /// <summary>
    /// The run-level UAL correlation id (workflow.run correlationId, else the
    /// instance id) uniting every item a run — imperative or declarative —
    /// produced, plus anything that replied on it. The conversation client
    /// groups runs and joins escalation replies here; not user-queryable.
    /// </summary>
    public string? CorrelationId { get; init; }

    /// <summary>
    /// The UAL operation buttons invoke, resolved ONLY from trusted SCHEMA
    /// metadata (x-valravan-ral.ualOperation, catalog-validated at load) —
    /// never from the producing node's content. Null = button not rendered.
    /// </summary>
    public string? SuggestedOperation { get; init; }

    /// <summary>
    /// Buttons' default params, resolved ONLY from trusted SCHEMA metadata
    /// (x-valravan-ral.ualParameters) — never from node content. The client
    /// layers chosen form values over these at click time.
    /// </summary>
    public IReadOnlyDictionary<string, string>? OperationParameters { get; init; }

    /// <summary>
    /// The GROUP this item is currently a child of, copied from the trusted,
    /// immutable grouping key when the item is (re)created by the aggregator —
    /// a member always belongs to at most one key, so this IS its "group". Null
    /// for every item that is not a child: always leaves, and while parked on
    /// the staleness pile (the parked snapshot does not carry it — it is
    /// refreshed from the live key on retrieval, or cleared, mirroring
    /// AggregateChildCount).
    /// </summary>
    public string? AggregateKey { get; init; }

    /// <summary>
    /// The URL a mentioned alert links to — which monitor/item the alert is
    /// about — resolved ONLY from trusted SCHEMA metadata (the alert corpus
    /// node's `url` content field, catalog-validated at load) — never from the
    /// producing node's content. Null when the engine set none, in which case
    /// the browser falls back to its own mention mappings.
    /// </summary>
    public string? SourceUrl { get; init; }

    /// <summary>
    /// For an Inbox list item: how many *other* Pending leaves currently share
    /// its grouping key — a TRUSTED, unforgeable signal (node content can never
    /// inflate it). The client renders an expandable group header above a run
    /// of leaves whenever this is > 0, never counting this card itself (so a
    /// nonzero value always means "there are more"). 0 in contexts where it
    /// does not apply (thread children, a leaf's own parked snapshot).
    /// </summary>
    public int AggregateChildCount { get; init; }

    /// <summary>The orchestra run that CREATED this item (derived from
    /// source_channel parsing). Part of the inbox row's self-description
    /// for the chat/UD selection inspector.</summary>
    public Guid? WorkflowInstanceId { get; init; }

    /// <summary>The orchestra step that created this item — resolved at
    /// creation through the producing executor's own instance stamp (the
    /// trusted provenance path). Null for steps that create no items.</summary>
    public Guid? WorkflowStepInstanceId { get; init; }
}

/// <summary>
/// Parameters for querying inbox items.
/// </summary>
public sealed class InboxFilter
{
    /// <summary>Filter by status.</summary>
    public string? Status { get; init; }

    /// <summary>Filter by priority.</summary>
    public string? Priority { get; init; }

    /// <summary>
    /// Null leaves content type unfiltered; when set, it narrows the set further and ANDs with
    /// ExcludeContentTypes, so a type named in both lists matches nothing.
    /// </summary>
    public string? ContentType { get; init; }
    /// <summary>
    /// Null leaves category unfiltered; when set, the value is compared with InboxItem.Category,
    /// such as "Approval" or "Alert".
    /// </summary>
    public string? Category { get; init; }
    /// <summary>
    /// Null leaves source unfiltered; when set, the value is compared with InboxItem.Source, the
    /// originating agent or service name.
    /// </summary>
    public string? Source { get; init; }

    /// <summary>Engine-owned aggregation kind: "Alert" or "Message" — the only
    /// query-expr way to select AGGREGATES themselves (leaves are kind-less).</summary>
    public string? Kind { get; init; }

    /// <summary>The ENGINE-ASSERTED canonical-tag membership filter: restricted
    /// to ignition-created alert items (aggregation-uuid source + owned tag,
    /// both trusted) and canonical-match only — a forged operator string that
    /// looks like a canonical tag no longer passes as one. Not a query operator.</summary>
    public string? CanonicalTag { get; init; }

    /// <summary>Free-text search query matching title, summary, and source.</summary>
    public string? Query { get; init; }

    /// <summary>Projection scope — see <see cref="InboxRows"/>.</summary>
    public InboxRows Rows { get; init; }

    /// <summary>Parent-query collapse (E010): keep only the narrowest rows — any row
    /// with another surviving row's parent_item_id stamped is dropped (ancestors AND
    /// transitive grandparents). Used by the inbox's parent queries (the aggregate
    /// headers) so Everything never counts the descendants surfaced as children; NOT
    /// applied to children queries, the count path, context/committed reads, or the
    /// producer/observer. Default false = the full set, NO parent collapse.</summary>
    public bool LatestPerThread { get; init; }

    /// <summary>SQL NOT IN filter for content types to exclude at query time.</summary>
    public IReadOnlyList<string>? ExcludeContentTypes { get; init; }

    /// <summary>Named inbox queries only: a query-expr.md expression (parsed in
    /// the Domain layer — CanonicalTag/Kind/parentItemId/cross-thread …). The
    /// simple predicates above keep their own implementations; a named query's
    /// preset may set them too and they AND with this. Never used by the
    /// producer/observer.</summary>
    public string? Expression { get; init; }

    /// <summary>Only rows not yet acknowledged.</summary>
    public bool UnreadOnly { get; init; }

    /// <summary>Row cap for a plain list; null takes the store's default.</summary>
    public int? Take { get; init; }
}

/// <summary>
/// Paged result containing items and total count.
/// </summary>
public sealed class InboxPagedResult
{
    /// <summary>The page of inbox items.</summary>
    public IReadOnlyList<InboxItem> Items { get; init; } = Array.Empty<InboxItem>();

    /// <summary>Total number of matching items (across all pages).</summary>
    public int TotalCount { get; init; }

    /// <summary>Current page number (1-based).</summary>
    public int Page { get; init; }

    /// <summary>Number of items per page.</summary>
    public int PageSize { get; init; }
}

/// <summary>
/// Result of an inbox action (acknowledge, resolve, etc.).
/// </summary>
public sealed class InboxActionResult
{
    /// <summary>Whether the action succeeded.</summary>
    public bool Success { get; init; }

    /// <summary>Error message if the action failed.</summary>
    public string? Error { get; init; }

    /// <summary>Item or report was already in the target status (idempotent).</summary>
    public bool AlreadyInTargetStatus { get; init; }

    /// <summary>
    /// Ok, AlreadyAcknowledged and AlreadyInStatus all report Success, so a caller that checks only
    /// Success treats a repeated action like a fresh one; AlreadyInTargetStatus is the only way to
    /// tell them apart.
    /// </summary>
    public static InboxActionResult Ok() => new() { Success = true };
    /// <summary>
    /// Fail is the only factory that sets Success to false, and the only one that fills Error; on
    /// every success Error stays null.
    /// </summary>
    public static InboxActionResult Fail(string error) => new() { Success = false, Error = error };
    /// <summary>
    /// A repeated acknowledge is reported as success with AlreadyInTargetStatus set, so retrying an
    /// acknowledge does not surface as an error.
    /// </summary>
    public static InboxActionResult AlreadyAcknowledged() => new() { Success = true, AlreadyInTargetStatus = true };
    /// <summary>
    /// The target status is taken but not kept on the result; callers see only that the item was
    /// already where the action would put it, which counts as success.
    /// </summary>
    public static InboxActionResult AlreadyInStatus(string targetStatus) => new() { Success = true, AlreadyInTargetStatus = true };
}

/// <summary>
/// Request body for resolving an inbox item.
/// </summary>
public sealed class ResolveRequest
{
    /// <summary>Optional notes explaining the resolution.</summary>
    public string? Notes { get; init; }

    /// <summary>Resolution action: "Approved", "Rejected", "Acknowledged", "Dismissed".</summary>
    public string? Resolution { get; init; }
}

/// <summary>
/// UAL envelope sentinel: an arg of key <see cref="DangerSentinel"/> whose
/// value is a member of <see cref="Danger"/> force-flags the envelope's
/// valid_use danger override (valravan-hmi-ui-contract.md §7 —
/// platform-owned, not producer-authored). A public contract: agents and
/// harnesses that need to emit the force-critical sentinel must reference
/// these constants rather than hard-code the literal, so renaming or
/// extending the vocabulary updates every emitter in lock-step.
/// </summary>
public static class InboxPriorities
{
    /// <summary>
    /// This is the arg key that emitters look for; its value must be one of the Danger words for
    /// the envelope to be force-flagged.
    /// </summary>
    public const string DangerSentinel = "_danger";

    /// <summary>
    /// The words are all lower case, so a comparison against a value such as "Critical" must fold
    /// case to match. This is a public static readonly array, so its elements can still be
    /// reassigned at runtime; only the field reference is fixed.
    /// </summary>
    public static readonly string[] Danger =
        new[] { "critical", "urgent", "highest", "blocker" };
}
