namespace ValraVan.Application.Abstractions.Inbox.Escalation;

/// <summary>
/// The reverse signal an adapter delivers: the escalated item has been closed.
/// <paramref name="Action"/> is "lift" | "reject" | "close";
/// <paramref name="By"/> is the resolver's display label.
/// </summary>
public sealed record EscalationClosedNotice(string AggregateKey, string Title, string Action, string By);
