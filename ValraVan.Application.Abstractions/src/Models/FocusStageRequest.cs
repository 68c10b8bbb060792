namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request to create a new collaboration focus group.
/// Keys MUST already be validated and normalised by the caller before
/// constructing this record.
/// </summary>
/// <param name="FocusKey">Key of the group to create — must already be normalised
/// and validated before constructing this record.</param>
/// <param name="FocusText">The user's steering text.</param>
/// <param name="AgentId">Agent that staged the focus.</param>
/// <param name="Tasks">Task IDs to link to the group.</param>
/// <param name="InviteAgents">Optional comma-separated roster of agents to invite.
/// Omit for the usual "any agent can collaborate" behaviour.</param>
public record FocusStageRequest(
    string FocusKey, string FocusText, string AgentId, string Tasks,
    string? InviteAgents = null);
