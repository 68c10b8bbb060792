namespace ValraVan.Application.Abstractions.Inbox.Escalation;

/// <summary>
/// A priority option the dialog offers.
/// </summary>
public sealed record EscalationPriorityOption(string Id, string DisplayName);
