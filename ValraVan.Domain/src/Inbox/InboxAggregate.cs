using ValraVan.Domain.Inbox.Events;

namespace ValraVan.Domain.Inbox;

/// <summary>
/// The root aggregate for a single inbox item. Carries the remote snapshot (refreshed by
/// the poll-through hydrator), Arbeitsplatz's own owned local lifecycle, and a small set of
/// state-transition invariants. This class does not interact with persistence or event
/// dispatch directly — events are raised via the internal _events list, which callers drain
/// via DequeueEvents() before dispatch.
///
/// Invariants (enforced in methods below):
///   - Ack on a Resolved aggregate throws InvalidLifecycleTransitionException.
///   - Defer on a Resolved aggregate throws InvalidLifecycleTransitionException.
///   - Resolve on an already-Resolved aggregate throws InvalidLifecycleTransitionException.
///   - Reopen succeeds only from Resolved or Reopened; other states throw.
/// </summary>
public sealed class InboxAggregate
{
    public Guid Id { get; }
    public string TenantId { get; }
    public string AggregateKey { get; }
    public string ContentType { get; }

    public DateTime CreatedAt { get; }
    public DateTime UpdatedAt { get; private set; }

    public RemoteSnapshot Remote { get; private set; }
    public LocalLifecycle Lifecycle { get; private set; }

    /// <summary>
    /// Holds events raised since the last DequeueEvents call; each successful transition appends
    /// exactly one.
    /// </summary>
    private readonly List<InboxAggregateLifecycleDomainEvent> _events = new();

    private InboxAggregate(
        Guid id,
        string tenantId,
        string aggregateKey,
        string contentType,
        RemoteSnapshot remote,
        LocalLifecycle lifecycle,
        DateTime createdAt,
        DateTime updatedAt)
    {
        Id = id;
        TenantId = tenantId;
        AggregateKey = aggregateKey;
        ContentType = contentType;
        Remote = remote;
        Lifecycle = lifecycle;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
    }

    /// <summary>Creates a brand-new aggregate with a fresh local lifecycle. Does not raise an event.</summary>
    public static InboxAggregate Create(
        Guid id,
        string tenantId,
        string aggregateKey,
        string contentType,
        RemoteSnapshot remote,
        DateTime createdAt)
        => new(
            id: id,
            tenantId: tenantId,
            aggregateKey: aggregateKey,
            contentType: contentType,
            remote: remote,
            lifecycle: LocalLifecycle.Initial(),
            createdAt: createdAt,
            updatedAt: createdAt);

    /// <summary>
    /// Rehydrates an aggregate from persisted columns. Used by the repository only.
    /// Does not raise events and does not touch the lifecycle.
    /// </summary>
    public static InboxAggregate Rehydrate(
        Guid id,
        string tenantId,
        string aggregateKey,
        string contentType,
        RemoteSnapshot remote,
        LocalLifecycle lifecycle,
        DateTime createdAt,
        DateTime updatedAt)
        => new(
            id: id,
            tenantId: tenantId,
            aggregateKey: aggregateKey,
            contentType: contentType,
            remote: remote,
            lifecycle: lifecycle,
            createdAt: createdAt,
            updatedAt: updatedAt);

    /// <summary>Source segment of the aggregate key ("prime:{id}" → "prime"). Used for published event fields.</summary>
    public string Source => AggregateKey.Split(':', 2)[0];

    /// <summary>
    /// Updates the remote snapshot and bumps UpdatedAt. Used by the poll-through hydrator when
    /// CanStale data is refreshed from the remote source. Does not raise a domain event.
    /// </summary>
    public void ApplyHydration(RemoteSnapshot fresh)
    {
        // Only the remote copy is replaced. Lifecycle and LifecycleSequence are untouched, so a
        // hydration never counts as a transition for conflict detection.
        Remote = fresh;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Acknowledges the item; Status moves to Acked and LifecycleSequence bumps by 1.</summary>
    public void Ack(string actorUserId)
    {
        // Ack is allowed from every status except Resolved, including Acked itself; each repeat
        // bumps the sequence again.
        if (Lifecycle.Status == LocalStatus.Resolved)
            throw new InvalidLifecycleTransitionException(Lifecycle.Status, nameof(Ack));

        // Null or empty actors are recorded as "system"; a whitespace-only actor is kept as given.
        var actor = string.IsNullOrEmpty(actorUserId) ? "system" : actorUserId;
        // One timestamp is captured so the lifecycle, UpdatedAt and the event's At agree exactly.
        var now = DateTime.UtcNow;
        Lifecycle = Lifecycle.Ack(actor, now);
        UpdatedAt = now;
        // Raised after Lifecycle is replaced, so the event carries the post-transition sequence: 4
        // before the call gives 5 in the event.
        Raise(new InboxAggregateAckedEvent
        {
            AggregateId = Id,
            AggregateKey = AggregateKey,
            Source = Source,
            LifecycleSequence = Lifecycle.LifecycleSequence,
            At = now,
            AckedBy = actor
        });
    }

    /// <summary>Defers the item until the given timestamp.</summary>
    public void Defer(DateTime until, string actorUserId)
    {
        if (Lifecycle.Status == LocalStatus.Resolved)
            throw new InvalidLifecycleTransitionException(Lifecycle.Status, nameof(Defer));

        var actor = string.IsNullOrEmpty(actorUserId) ? "system" : actorUserId;
        var now = DateTime.UtcNow;
        // The until value is stored as given; the event's At is the time of the action, not of the
        // deferral end.
        Lifecycle = Lifecycle.Defer(actor, until);
        UpdatedAt = now;
        Raise(new InboxAggregateDeferredEvent
        {
            AggregateId = Id,
            AggregateKey = AggregateKey,
            Source = Source,
            LifecycleSequence = Lifecycle.LifecycleSequence,
            At = now,
            DeferredBy = actor,
            DeferredUntil = until
        });
    }

    /// <summary>Resolves the item with the given resolution and notes.</summary>
    public void Resolve(InboxResolution resolution, string? notes, string actorUserId)
    {
        // Only an already-Resolved item is rejected; Reopened, Acked, Deferred and Escalated items
        // can all be resolved.
        if (Lifecycle.Status == LocalStatus.Resolved)
            throw new InvalidLifecycleTransitionException(Lifecycle.Status, nameof(Resolve));

        var actor = string.IsNullOrEmpty(actorUserId) ? "system" : actorUserId;
        var now = DateTime.UtcNow;
        // A null notes value overwrites any notes kept from an earlier resolution.
        Lifecycle = Lifecycle.Resolve(resolution, actor, now, notes);
        UpdatedAt = now;
        Raise(new InboxAggregateResolvedEvent
        {
            AggregateId = Id,
            AggregateKey = AggregateKey,
            Source = Source,
            LifecycleSequence = Lifecycle.LifecycleSequence,
            At = now,
            ResolvedBy = actor,
            Resolution = resolution,
            Notes = notes
        });
    }

    /// <summary>Reopens a Resolved or Reopened item. Throws if the current status does not allow reopening.</summary>
    public void Reopen(string? reason, string actorUserId)
    {
        // Reopen may repeat on a Reopened item; each repeat bumps the sequence and replaces
        // ReopenedBy and ReopenReason.
        if (Lifecycle.Status != LocalStatus.Resolved && Lifecycle.Status != LocalStatus.Reopened)
            throw new InvalidLifecycleTransitionException(Lifecycle.Status, nameof(Reopen));

        var actor = string.IsNullOrEmpty(actorUserId) ? "system" : actorUserId;
        var now = DateTime.UtcNow;
        // Resolution, ResolvedBy, ResolvedAt and ResolutionNotes stay on the lifecycle after
        // reopening.
        Lifecycle = Lifecycle.Reopen(actor, reason);
        UpdatedAt = now;
        Raise(new InboxAggregateReopenedEvent
        {
            AggregateId = Id,
            AggregateKey = AggregateKey,
            Source = Source,
            LifecycleSequence = Lifecycle.LifecycleSequence,
            At = now,
            ReopenedBy = actor,
            Reason = reason
        });
    }

    /// <summary>Escalates the item to a new level with optional routing directive.</summary>
    public void Escalate(int newLevel, string actorUserId, EscalationDirective? directive = null, string? escalatorUserId = null)
    {
        // Negative levels are rejected here, so the clamp in LocalLifecycle.Escalate never applies
        // on this path. Level 0 is accepted and sets Status back to New.
        if (newLevel < 0)
            throw new ArgumentOutOfRangeException(nameof(newLevel), "Escalation level must be non-negative.");

        var actor = string.IsNullOrEmpty(actorUserId) ? "system" : actorUserId;
        var now = DateTime.UtcNow;
        // Read before Lifecycle is replaced so the event shows both levels, e.g. OldLevel 1 and
        // NewLevel 3.
        var oldLevel = Lifecycle.EscalationLevel;
        Lifecycle = Lifecycle.Escalate(actor, newLevel);
        UpdatedAt = now;
        // Without a directive, every routing field in the event is null.
        Raise(new InboxAggregateEscalatedEvent
        {
            AggregateId = Id,
            AggregateKey = AggregateKey,
            Source = Source,
            LifecycleSequence = Lifecycle.LifecycleSequence,
            At = now,
            EscalatedBy = actor,
            OldLevel = oldLevel,
            NewLevel = newLevel,
            Channel = directive?.Channel,
            Target = directive?.Target,
            Priority = directive?.Priority,
            Note = directive?.Note,
            ThreadToken = directive?.ThreadToken,
            Recipient = directive?.Recipient,
            EscalatorUserId = escalatorUserId
        });
    }

    /// <summary>Adds a comment. Metadata-only: only LifecycleSequence and UpdatedAt change.</summary>
    public void Comment(string text, string actorUserId)
    {
        // Whitespace-only text is rejected. The text lives only in the event; the lifecycle keeps
        // no copy.
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Comment text required.", nameof(text));

        var actor = string.IsNullOrEmpty(actorUserId) ? "system" : actorUserId;
        var now = DateTime.UtcNow;
        Lifecycle = Lifecycle.Comment(actor);
        UpdatedAt = now;
        Raise(new InboxAggregateCommentedEvent
        {
            AggregateId = Id,
            AggregateKey = AggregateKey,
            Source = Source,
            LifecycleSequence = Lifecycle.LifecycleSequence,
            At = now,
            CommentedBy = actor,
            Text = text
        });
    }

    /// <summary>
    /// Only buffers the event; nothing is dispatched until a caller drains the list.
    /// </summary>
    private void Raise(InboxAggregateLifecycleDomainEvent evt) => _events.Add(evt);

    /// <summary>
    /// Returns all raised domain events and clears the internal list. Callers (repositories,
    /// handlers) drain this before dispatching to the event bus.
    /// </summary>
    public IReadOnlyList<InboxAggregateLifecycleDomainEvent> DequeueEvents()
    {
        // Copied before Clear so the returned list survives; a second call returns an empty list
        // until another transition runs.
        var snapshot = _events.ToList();
        _events.Clear();
        return snapshot;
    }
}
