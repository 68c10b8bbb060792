namespace ValraVan.Application.Abstractions.Inbox.Escalation;

/// <summary>
/// A target the escalation component can route an item to. <c>Kind</c>
/// distinguishes the sources ("user" | "team" | "role").
/// </summary>
public sealed record EscalationTarget(string Id, string DisplayName, string Kind, string? Hint = null);
