namespace ValraVan.Application.DTOs;

/// <summary>
/// Request to create an experience. A non-blank <see cref="EntityKey"/> makes the create an upsert
/// on that natural key. The lists must not be null.
/// </summary>
public record CreateExperienceRequest
{
    public string Category { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Problem { get; init; } = string.Empty;
    public string Solution { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string? CodeExample { get; init; }
    public string? EventNarrative { get; init; }
    public string? EntityKey { get; init; }
    public List<string> Tags { get; init; } = [];
    public ExperienceContextDto? Context { get; init; }
    public List<string> RelatedFiles { get; init; } = [];
    public List<string> RelatedTools { get; init; } = [];
    public List<string> RelatedErrors { get; init; } = [];
    public string? ProjectContext { get; init; }
    public string CreatedBy { get; init; } = string.Empty;
    public string? ParentId { get; init; }
    public string? SupersedesId { get; init; }
    public AgentAttributionDto? Attribution { get; init; }
}
