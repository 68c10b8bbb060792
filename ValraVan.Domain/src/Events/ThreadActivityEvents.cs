/*
 * Records the activity of one thread as events: its creation with owner, tenant, project path,
 * title and config, each added change, the start and the completed or cancelled end of
 * summarization, closing, and linking to an experience. Every event derives from DomainEvent,
 * implements IThreadActivityEvent and carries the ThreadId that ties it to its thread.
 */
using ValraVan.Domain.Entities;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Events;

public class ThreadCreatedEvent : DomainEvent, IThreadActivityEvent
{
    public string ThreadId { get; init; } = string.Empty;
    /// <summary>
    /// Unless set, the agent type is a fixed default string rather than empty, unlike the other
    /// identifiers here.
    /// </summary>
    public string AgentType { get; init; } = "claude-code";
    public string AgentSessionId { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string ProjectPath { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public ThreadConfig Config { get; init; }
}

public class ThreadChangeAddedEvent : DomainEvent, IThreadActivityEvent
{
    public string ThreadId { get; init; } = string.Empty;
    public ThreadChange Change { get; init; }
    /// <summary>
    /// The new upsert count and updated stats describe the thread after this change and travel in
    /// the same event as the change.
    /// </summary>
    public int NewUpsertCount { get; init; }
    public ThreadStats UpdatedStats { get; init; }
}

public class ThreadSummarizationStartedEvent : DomainEvent, IThreadActivityEvent
{
    public string ThreadId { get; init; } = string.Empty;
}

public class ThreadSummarizationCompletedEvent : DomainEvent, IThreadActivityEvent
{
    public string ThreadId { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
}

public class ThreadSummarizationCancelledEvent : DomainEvent, IThreadActivityEvent
{
    public string ThreadId { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

public class ThreadClosedEvent : DomainEvent, IThreadActivityEvent
{
    public string ThreadId { get; init; } = string.Empty;
}

public class ThreadExperienceLinkedEvent : DomainEvent, IThreadActivityEvent
{
    public string ThreadId { get; init; } = string.Empty;
    public string ExperienceId { get; init; } = string.Empty;
}
