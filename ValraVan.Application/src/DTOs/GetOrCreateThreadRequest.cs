namespace ValraVan.Application.DTOs;

/// <summary>
/// Finds the active thread of an agent session, or creates one. UserId and TenantId are set by
/// the server from the caller's identity.
/// </summary>
public class GetOrCreateThreadRequest
{
    public string AgentType { get; set; } = string.Empty;
    public string AgentSessionId { get; set; } = string.Empty;
    public string ProjectPath { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
}
