namespace ValraVan.Application.DTOs;

/// <summary>
/// Who created or contributed to an experience (agent or user), as carried by requests and DTOs.
/// </summary>
public record AgentAttributionDto
{
    public string Agent { get; init; } = "unknown";
    public string? Model { get; init; }
    public string? SessionId { get; init; }
    public string? UserId { get; init; }
    public string Role { get; init; } = "creator";
    public string? Notes { get; init; }
}
