using System.Text.Json.Serialization;
using ValraVan.Domain.Aggregates;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Events;

/*
    #################################################################
    MAS EVENT LIFECYCLE
    #################################################################
    Admin creates Focus   -> FocusCreatedEvent
    First agent claims    -> FocusDispatchedEvent (Domain)
                           -> FocusStartedEvent (Integration)
    Task claimed          -> FocusTaskClaimedEvent
    Task completed        -> FocusTaskCompletedEvent
    Agent adds finding    -> CursorFindingAddedEvent
    Agent casts vote      -> CursorVoteCastEvent
    Agent marks boundary  -> CursorBoundaryMarkedEvent
    Agent creates Cursor  -> CursorCreatedEvent
    Agent fails/stalls    -> FocusFailedEvent
    Admin closes Focus    -> FocusCompletedEvent (Domain)
                           -> FocusClosedEvent (Integration)
    #################################################################
*/

#region New Domain Events (Aggregate-Pattern)

public class FocusTaskClaimedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
}

public class FocusTaskCompletedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
}

public class CursorCreatedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    /// <summary>
    /// Agents whose creator sets no driver default to "manual".
    /// </summary>
    public string DriverType { get; init; } = "manual";
    /// <summary>
    /// Serialized as the enum member name rather than its number, so the JSON keeps its meaning if
    /// the enum values are reordered.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ModelTier ModelTier { get; init; }
    public string? Expertise { get; init; }
    public string? ProviderId { get; init; }
    public string? Instruction { get; init; }
    public List<string>? ToolAllowlist { get; init; }
    /// <summary>
    /// Defaults are 50 tool calls and 300_000 ms; both are used when the creator leaves them unset.
    /// </summary>
    public int MaxToolCalls { get; init; } = 50;
    public int TimeoutMs { get; init; } = 300_000;  // 5 minutes
    public string? TriggeredBy { get; init; }       // traceparent of MCP or CLI caller
}

public class CursorFindingAddedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public string FindingId { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
}

public class CursorVoteCastEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string VotingAgentId { get; init; } = string.Empty;
    public string FindingId { get; init; } = string.Empty;
    /// <summary>
    /// Recorded with the vote so consumers can attribute it without looking up the finding.
    /// </summary>
    public string FindingOwnerAgentId { get; init; } = string.Empty;
    /// <summary>
    /// Raw int with no enum or range check here, so any value passes through to consumers.
    /// </summary>
    public int VoteType { get; init; }
}

public class CursorBoundaryMarkedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public string Area { get; init; } = string.Empty;
    /// <summary>
    /// String enum for the same reason as ModelTier on CursorCreatedEvent.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BoundaryStatus BoundaryStatus { get; init; }
}

/// <summary>
/// Immutable snapshot of a Focus task, serialized into the BroadcastTriggeredEvent.
/// Contains enough context for an agent to pick up and execute the task independently.
/// </summary>
public class FocusTaskSnapshot
{
    public string Id { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? Expertise { get; init; }
    /// <summary>
    /// Null means the task belongs to no phase.
    /// </summary>
    public int? Phase { get; init; }
}

/*
    FOCUS LEADERSHIP LIFECYCLE
    ─────────────────────────────────────────
    1. Current leader is eliminated
    (credits < Tier 0 breakdown cost after
    all active Cursors complete)
    -> FocusElectionTriggeredEvent
    (or skip if current leader is already T0.
    SeniorLeaderPromotionScanJob checks for this
    before issuing B1 elimination)

    2. Surviving T0 nodes named "temp leader"
    3. Temp leader receives:
    - All active task handoffs
    - Remaining credits + convictions
    - Current debate state
    - All explored history
    - Summary of the Focus plateau

    4. New leader ID stamped in L1 frontmatter
    -> FocusPreservedEvent (processed by L1)

    5. SeniorLeaderPromotionScanJob detects new
    credits > Tier 0 threshold
    -> FocusResumedEvent
    Focus resumes, execution continues
    ─────────────────────────────────────────
*/
public class FocusElectionTriggeredEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string TempLeaderId { get; init; } = string.Empty;
    /// <summary>
    /// Stored as a string here, unlike the ModelTier enum on CursorCreatedEvent, so no enum
    /// validation is applied.
    /// </summary>
    public string TempLeaderTier { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

public class FocusPreservedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string TempLeaderId { get; init; } = string.Empty;
    public string HandoffSummary { get; init; } = string.Empty;
}

public class FocusResumedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
}

public class AgentRunStartedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public string ProviderId { get; init; } = string.Empty;
    /// <summary>
    /// Stored as a string here, while CursorCreatedEvent holds ModelTier as an enum.
    /// </summary>
    public string ModelTier { get; init; } = string.Empty;
    public string Instruction { get; init; } = string.Empty;
    public string? TriggeredBy { get; init; }    // traceparent of MCP or CLI caller
    /// <summary>
    /// Both trace ids may be null when no trace context is present at run start.
    /// </summary>
    public string? OtelTraceId { get; init; }    // recorded for domain↔trace correlation
    public string? OtelSpanId  { get; init; }
}

public class AgentRunCompletedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    /// <summary>
    /// Free text with no allowed set defined here; consumers must agree on the values.
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public int ToolCallCount { get; init; }
    /// <summary>
    /// A plain int; a total above int.MaxValue would overflow.
    /// </summary>
    public int TokensUsed { get; init; }
    public int FindingsProduced { get; init; }
    public string? Synthesis { get; init; }
    public string? Error { get; init; }
    /// <summary>End-to-end agent persist duration (ms) from process start to completion event.</summary>
    public long DurationMs { get; init; }
    public string? OtelTraceId { get; init; }    // recorded for domain↔trace correlation
    public string? OtelSpanId  { get; init; }
}

/*
    Optional milestone event for term-state checkpointing.
 */
public class PhaseCompletedEvent : DomainEvent, IFocusIntegrationEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    /// <summary>
    /// Plain int phase, matching the nullable Phase on FocusTaskSnapshot.
    /// </summary>
    public int Phase { get; init; }
    public int TaskCount { get; init; }
    public int FindingsCount { get; init; }
}

#endregion

#region ValraVan Domain Events

/// <summary>
/// Domain event fired when a FocusMemory entry is appended.
/// </summary>
public sealed class FocusMemoryAppendedEvent : IDomainEvent, IFocusMemoryEvent
{
    /// <summary>
    /// These events implement IDomainEvent directly instead of deriving from DomainEvent, so each
    /// one sets its own envelope fields here.
    /// </summary>
    public string EventId        { get; init; } = Guid.NewGuid().ToString();
    /// <summary>
    /// UtcNow is taken when the object is built, which on replay is not when the entry was made;
    /// CreatedAt holds that time.
    /// </summary>
    public DateTime OccurredAt   { get; init; } = DateTime.UtcNow;
    public string EventType      { get; init; } = nameof(FocusMemoryAppendedEvent);
    public string AggregateId    { get; init; } = string.Empty;
    public string AggregateType  { get; init; } = "FocusMemory";
    public int Version           { get; init; } = 1;

    /// <summary>
    /// Required members make the compiler reject any object initializer that leaves out these
    /// payload fields.
    /// </summary>
    public required string FocusKey   { get; init; }
    public required string EntryId    { get; init; }
    public required string Content    { get; init; }
    public string? Category           { get; init; }
    public required string ProducedBy { get; init; }
    public required DateTime CreatedAt { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}

/// <summary>
/// Domain event fired when FocusMemory entries are removed (compaction).
/// </summary>
public sealed class FocusMemoryRemovedEvent : IDomainEvent, IFocusMemoryEvent
{
    public string EventId        { get; init; } = Guid.NewGuid().ToString();
    public DateTime OccurredAt   { get; init; } = DateTime.UtcNow;
    public string EventType      { get; init; } = nameof(FocusMemoryRemovedEvent);
    public string AggregateId    { get; init; } = string.Empty;
    public string AggregateType  { get; init; } = "FocusMemory";
    public int Version           { get; init; } = 1;

    public required string FocusKey        { get; init; }
    /// <summary>
    /// One event per removed entry; a compaction that removes several entries emits several events.
    /// </summary>
    public required string EntryId         { get; init; }
    public required DateTime RemovedAt     { get; init; }
}

#endregion
