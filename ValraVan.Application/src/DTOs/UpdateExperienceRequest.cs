namespace ValraVan.Application.DTOs;

/// <summary>
/// Request to update an experience's content. Tags are only added; a null Context keeps the old one.
/// </summary>
public record UpdateExperienceRequest
{
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Problem { get; init; } = string.Empty;
    public string Solution { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string? CodeExample { get; init; }
    public List<string>? Tags { get; init; }
    public ExperienceContextDto? Context { get; init; }
}
