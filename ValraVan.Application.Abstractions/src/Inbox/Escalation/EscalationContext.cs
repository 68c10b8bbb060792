namespace ValraVan.Application.Abstractions.Inbox.Escalation;

/// <summary>
/// Identifies what is being escalated. <c>AggregateKey</c> is a human-legible key;
/// <c>RemoteKey</c> is the machine reference used to re-raise the item at the counterparty.
/// </summary>
public sealed record EscalationContext(string AggregateKey, string Source, string RemoteKey);
