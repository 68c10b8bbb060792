/*
 * Immutable, init-only event payloads for changes to a focus: creation, mode change, task staging,
 * item add, update, eviction and refocus, experience attach and detach, commit and dismissal.
 * Every event implements IFocusLifecycleEvent, and only the commit and dismissal events also
 * implement IFocusIntegrationEvent. Focus-level events name the focus by both FocusId and
 * FocusKey. Item and experience events carry FocusId together with the key of the item or
 * experience. The commit event nests a FocusSnapshot, which in turn holds the item snapshots and a
 * FocusStats.
 */
using ValraVan.Domain.Aggregates;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Events;

public class FocusCreatedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string FocusText { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public string? TenantId { get; init; }
}

public class FocusModeChangedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    /// <summary>
    /// Both the old and the new mode travel in the event, so a handler needs no earlier state to
    /// see the transition.
    /// </summary>
    public FocusMode PreviousMode { get; init; }
    public FocusMode NewMode { get; init; }
    public string? Reason { get; init; }
}

/// <summary>Tasks staged on a focus; a second event appends to the existing list. Staging also
/// carries the scene setter and the staged text, which later task additions leave null.</summary>
public class FocusTaskListCreatedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so an event built without tasks still has a non-null collection.
    /// </summary>
    public List<FocusTaskSnapshot> Tasks { get; init; } = [];
    public string? SceneSetterId { get; init; }
    public string? FocusText { get; init; }
}

public class FocusItemAddedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    /// <summary>
    /// Item events name the focus only by FocusId; they carry no FocusKey.
    /// </summary>
    public string ItemKey { get; init; } = string.Empty;
    public FocusItemType ItemType { get; init; }
    public string Content { get; init; } = string.Empty;
    public string? Tags { get; init; }
    public string? Category { get; init; }
    /// <summary>
    /// Seconds, and nullable like the stored item's Ttl.
    /// </summary>
    public int? TtlSeconds { get; init; }
    public double Distance { get; init; }
    public List<string>? ParentIds { get; init; }
    public FocusExperienceType? ExpType { get; init; }
}

public class FocusItemUpdatedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string ItemKey { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string? Tags { get; init; }
    public double Distance { get; init; }
}

public class FocusItemEvictedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string ItemKey { get; init; } = string.Empty;
    /// <summary>
    /// The eviction time travels in the payload as its own value.
    /// </summary>
    public DateTime EvictedAt { get; init; }
}

public class FocusItemRefocusedEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string ItemKey { get; init; } = string.Empty;
}

public class ExperienceAttachedToFocusEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string ExperienceKey { get; init; } = string.Empty;
    /// <summary>
    /// TargetFocusKey sits beside FocusId; the event has no FocusKey of its own.
    /// </summary>
    public string TargetFocusKey { get; init; } = string.Empty;
}

public class ExperienceDetachedFromFocusEvent : DomainEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string ExperienceKey { get; init; } = string.Empty;
    public string TargetFocusKey { get; init; } = string.Empty;
}

/// <summary>A focus committed with its final snapshot; published on its own topic.</summary>
public class FocusCommittedEvent : DomainEvent, IFocusIntegrationEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty snapshot, so Snapshot is non-null unless it is set to null explicitly.
    /// </summary>
    public FocusSnapshot Snapshot { get; init; } = new();
}

public class FocusDismissedEvent : DomainEvent, IFocusIntegrationEvent, IFocusLifecycleEvent
{
    public string FocusId { get; init; } = string.Empty;
    public string FocusKey { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

/// <summary>State of a focus at commit: its live items, digest and statistics.</summary>
public class FocusSnapshot
{
    public string FocusKey { get; init; } = string.Empty;
    public string FocusText { get; init; } = string.Empty;
    /// <summary>
    /// Starts empty, like every collection default in these classes.
    /// </summary>
    public List<FocusItemSnapshot> Items { get; init; } = [];
    public string? DigestSummary { get; init; }
    public DateTime CommittedAt { get; init; }
    public string AgentId { get; init; } = string.Empty;
    public string? TenantId { get; init; }
    /// <summary>
    /// Defaults to a FocusStats with all counts zero.
    /// </summary>
    public FocusStats Stats { get; init; } = new();
}

/// <summary>Item counts per type, mean distance and lifetime of a committed focus.</summary>
public class FocusStats
{
    public int TotalItems { get; init; }
    public int CacheItems { get; init; }
    public int MemoryItems { get; init; }
    public int ExperienceItems { get; init; }
    public int VectorItems { get; init; }
    /// <summary>
    /// Filled in by whoever builds the snapshot; nothing in these classes computes it from Items.
    /// </summary>
    public double AverageDistance { get; init; }
    /// <summary>
    /// Defaults to a zero TimeSpan.
    /// </summary>
    public TimeSpan FocusDuration { get; init; }
}
