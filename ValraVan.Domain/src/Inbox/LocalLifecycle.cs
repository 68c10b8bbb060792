/*
 * Immutable local lifecycle state. Each transition returns a copy made with `with` and raises
 * LifecycleSequence by one. Fields from earlier transitions are kept, so ResolvedBy survives a
 * Reopen. The record checks no transition itself; InboxAggregate does that before calling.
 */
namespace ValraVan.Domain.Inbox;

/// <summary>
/// Arbeitsplatz's own lifecycle state for an aggregate. The remote snapshot does not carry
/// this state — ack/defer/resolve are user actions inside Arbeitsplatz and are owned here.
/// </summary>
public sealed record LocalLifecycle
{
    public LocalStatus Status { get; init; } = LocalStatus.New;
    public string? AckedBy { get; init; }
    public DateTime? AckedAt { get; init; }
    public DateTime? DeferredUntil { get; init; }
    public string? DeferredBy { get; init; }
    public InboxResolution? Resolution { get; init; }
    public string? ResolvedBy { get; init; }
    public DateTime? ResolvedAt { get; init; }
    public string? ResolutionNotes { get; init; }
    public string? ReopenedBy { get; init; }
    public string? ReopenReason { get; init; }
    public int EscalationLevel { get; init; } = 0;

    /// <summary>Counter for optimistic concurrency; increments monotonically per transition.</summary>
    public long LifecycleSequence { get; init; } = 0;

    /// <summary>
    /// Starts at Status New, EscalationLevel 0 and sequence 0, with every other field null.
    /// </summary>
    public static LocalLifecycle Initial() => new();

    public LocalLifecycle Ack(string ackedBy, DateTime ackedAt) => this with
    {
        Status = LocalStatus.Acked,
        AckedBy = ackedBy,
        AckedAt = ackedAt,
        LifecycleSequence = LifecycleSequence + 1
    };

    /// <summary>
    /// Leaves the ack fields set, and does not compare until with any clock.
    /// </summary>
    public LocalLifecycle Defer(string deferredBy, DateTime until) => this with
    {
        Status = LocalStatus.Deferred,
        DeferredBy = deferredBy,
        DeferredUntil = until,
        LifecycleSequence = LifecycleSequence + 1
    };

    public LocalLifecycle Resolve(InboxResolution resolution, string resolvedBy, DateTime resolvedAt, string? notes) => this with
    {
        Status = LocalStatus.Resolved,
        Resolution = resolution,
        ResolvedBy = resolvedBy,
        ResolvedAt = resolvedAt,
        ResolutionNotes = notes,
        LifecycleSequence = LifecycleSequence + 1
    };

    /// <summary>
    /// Leaves Resolution and the other resolve fields in place. Reopened status lets InboxAggregate
    /// accept another Reopen.
    /// </summary>
    public LocalLifecycle Reopen(string reopenedBy, string? reason) => this with
    {
        Status = LocalStatus.Reopened,
        ReopenedBy = reopenedBy,
        ReopenReason = reason,
        LifecycleSequence = LifecycleSequence + 1
    };

    /// <summary>
    /// A level above 0 gives Escalated. Level 0 resets to New, even from Resolved. A negative
    /// level, such as -2, becomes level 0 with status New.
    /// </summary>
    public LocalLifecycle Escalate(string escalatedBy, int newLevel) => this with
    {
        Status = newLevel > 0 ? LocalStatus.Escalated : LocalStatus.New,
        EscalationLevel = newLevel < 0 ? 0 : newLevel,
        LifecycleSequence = LifecycleSequence + 1
    };

    /// <summary>
    /// Changes only the sequence, for example from 4 to 5.
    /// </summary>
    public LocalLifecycle Comment(string commentedBy) => this with
    {
        LifecycleSequence = LifecycleSequence + 1
    };
}
