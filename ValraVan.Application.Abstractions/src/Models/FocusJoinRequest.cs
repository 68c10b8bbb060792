namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request to join an existing collaboration group.
/// Includes model tier, expertise and an optional task id for the joining agent.
/// </summary>
public record FocusJoinRequest(
    string FocusKey,
    string AgentId,
    string ModelTier = "Sonnet",
    string? Expertise = null,
    string? TaskId = null,
    string? Driver = null,
    string? RequesterUserId = null);
