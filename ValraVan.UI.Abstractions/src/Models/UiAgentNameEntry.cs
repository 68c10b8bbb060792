namespace ValraVan.UI.Abstractions.Models;

/// <summary>An agent with a human-readable display name.</summary>
public sealed record UiAgentNameEntry(string AgentId, string DisplayName);
