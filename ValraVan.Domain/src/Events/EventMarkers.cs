using ValraVan.SharedKernel;

namespace ValraVan.Domain.Events;

/// <summary>
/// Marks a domain event raised over the lifecycle of a Focus aggregate.
/// </summary>
public interface IFocusLifecycleEvent : IDomainEvent
{
}

/// <summary>
/// Marks a Focus event that leaves the aggregate: staged in the outbox and published on the
/// "focus.lifecycle" topic.
/// </summary>
public interface IFocusIntegrationEvent : IDomainEvent
{
}

/// <summary>
/// Marks an event of the focus memory stream (entries appended or removed).
/// </summary>
public interface IFocusMemoryEvent : IDomainEvent
{
}

/// <summary>
/// Marks a domain event raised by an agent thread.
/// </summary>
public interface IThreadActivityEvent : IDomainEvent
{
}

/// <summary>
/// Marks a domain event of the Experience aggregate, published on the "experience.lifecycle" topic.
/// </summary>
public interface IExperienceLifecycleEvent : IDomainEvent
{
}
