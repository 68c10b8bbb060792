namespace ValraVan.Application.Abstractions.Inbox.Escalation;

/// <summary>The raised-item notice an adapter delivers. No resolver fields — those only exist on the closed side.</summary>
public sealed record EscalationNotice(
    string AggregateKey,
    string Title,
    int Level,
    string? Priority,
    string? Note,
    string EscalatedBy);
