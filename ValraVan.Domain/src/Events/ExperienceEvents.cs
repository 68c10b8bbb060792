/*
 * Defines the Experience aggregate's events as classes with init-only properties; each inherits
 * ExperienceId from the common base along with the lifecycle marker. String properties default to
 * empty and lists to empty lists, so an event built without them carries no nulls there; only
 * CreatedBy defaults to "system". Several changes have both a combined event and single-purpose
 * events carrying the same data.
 */
using ValraVan.Domain.ValueObjects;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Events;

/// <summary>Base of the Experience aggregate's events.</summary>
public abstract class ExperienceEvent : DomainEvent, IExperienceLifecycleEvent
{
    /// <summary>
    /// Identifies the aggregate the event belongs to; it stays empty unless the raiser sets it.
    /// </summary>
    public string ExperienceId { get; init; } = string.Empty;
}

public class ExperienceCreatedEvent : ExperienceEvent
{
    public string Category { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Problem { get; init; } = string.Empty;
    public string Solution { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to "system" when no creator is given.
    /// </summary>
    public string CreatedBy { get; init; } = "system";
    public string? ProjectContext { get; init; }
    public string? EventNarrative { get; init; }
    public string? EntityKey { get; init; }
}

/// <summary>
/// Carries the text fields again, but no category, creator, project context or entity key.
/// </summary>
public class ExperienceUpdatedEvent : ExperienceEvent
{
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Problem { get; init; } = string.Empty;
    public string Solution { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string? EventNarrative { get; init; }
}

/// <summary>
/// Carries the usage count and confidence score that go with the recall.
/// </summary>
public class ExperienceRecalledEvent : ExperienceEvent
{
    public int UsageCount { get; init; }
    public double NewConfidenceScore { get; init; }
}

/// <summary>
/// Carries the running positive and negative counts along with the new score.
/// </summary>
public class ExperienceFeedbackReceivedEvent : ExperienceEvent
{
    public bool IsPositive { get; init; }
    public double NewConfidenceScore { get; init; }
    public int PositiveFeedbackCount { get; init; }
    public int NegativeFeedbackCount { get; init; }
}

public class ExperienceEmbeddedEvent : ExperienceEvent
{
    public string EmbeddingId { get; init; } = string.Empty;
}

public class ExperienceDeletedEvent : ExperienceEvent
{
    public string DeletedBy { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

public class ExperienceTagsAddedEvent : ExperienceEvent
{
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public List<string> Tags { get; init; } = [];
}

/// <summary>Sets code example and/or context at once; null parts are left unchanged.</summary>
public class ExperienceEnrichmentSetEvent : ExperienceEvent
{
    public string? CodeExample { get; init; }
    public ExperienceContext? Context { get; init; }
}

public class ExperienceCodeExampleAddedEvent : ExperienceEvent
{
    public string CodeExample { get; init; } = string.Empty;
}

public class ExperienceContextSetEvent : ExperienceEvent
{
    public ExperienceContext? Context { get; init; }
}

/// <summary>A related item by kind: ItemType "File", "Tool" or "Error".</summary>
public class ExperienceRelatedItemAddedEvent : ExperienceEvent
{
    public string ItemType { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

public class ExperienceFileAddedEvent : ExperienceEvent
{
    public string FilePath { get; init; } = string.Empty;
}

public class ExperienceToolAddedEvent : ExperienceEvent
{
    public string ToolName { get; init; } = string.Empty;
}

public class ExperienceErrorAddedEvent : ExperienceEvent
{
    public string Error { get; init; } = string.Empty;
}

public class ExperienceLineageSetEvent : ExperienceEvent
{
    /// <summary>
    /// Both links are nullable, so one event may set either link or both.
    /// </summary>
    public string? ParentId { get; init; }
    public string? SupersedesId { get; init; }
}

public class ExperienceLineageItemAddedEvent : ExperienceEvent
{
    /// <summary>
    /// A nullable pair: one event may carry an alternative, a child or both, unlike the
    /// single-purpose events below.
    /// </summary>
    public string? AlternativeId { get; init; }
    public string? ChildId { get; init; }
}

public class ExperienceAlternativeAddedEvent : ExperienceEvent
{
    public string AlternativeId { get; init; } = string.Empty;
}

public class ExperienceChildAddedEvent : ExperienceEvent
{
    public string ChildId { get; init; } = string.Empty;
}

public class ExperienceAttributionSetEvent : ExperienceEvent
{
    public AgentAttribution? Attribution { get; init; }
    public AgentAttribution? Contributor { get; init; }
}

public class ExperienceAttributionUpdatedEvent : ExperienceEvent
{
    /// <summary>
    /// Defaults to a fresh AgentAttribution, so it is not null unless explicitly set to null.
    /// </summary>
    public AgentAttribution Attribution { get; init; } = new();
}

public class ExperienceContributorAddedEvent : ExperienceEvent
{
    public AgentAttribution Contributor { get; init; } = new();
}

public class ExperienceConfidenceAdjustedEvent : ExperienceEvent
{
    /// <summary>
    /// Keeps both scores so the change can be read from the event alone: for example, 0.60 to 0.75
    /// is a change of +0.15.
    /// </summary>
    public double NewConfidenceScore { get; init; }
    public double PreviousConfidenceScore { get; init; }
}
