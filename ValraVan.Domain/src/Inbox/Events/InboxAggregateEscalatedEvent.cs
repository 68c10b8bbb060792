namespace ValraVan.Domain.Inbox.Events;

/// <summary>
/// Escalation level changed (a lower NewLevel is a de-escalation); routing fields come from the
/// optional EscalationDirective and are null without one.
/// </summary>
public sealed record InboxAggregateEscalatedEvent : InboxAggregateLifecycleDomainEvent
{
    public required string EscalatedBy { get; init; }
    public required int OldLevel { get; init; }
    public required int NewLevel { get; init; }
    public string? Channel { get; init; }
    public string? Target { get; init; }
    public string? Priority { get; init; }
    public string? Note { get; init; }
    public string? ThreadToken { get; init; }
    public string? Recipient { get; init; }
    public string? EscalatorUserId { get; init; }
}
