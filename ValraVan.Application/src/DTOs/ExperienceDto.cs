/*
 * An experience entry, with its text fields, tags, related lists, usage and feedback counters,
 * scores, timestamps, version links and attribution. Every property is init-only, so values are
 * set in an object initializer or a with-expression, and unset strings and lists start empty
 * rather than null.
 */
namespace ValraVan.Application.DTOs;

/// <summary>
/// Record equality compares the lists by reference, so copies with equal list contents but separate
/// list instances are unequal, and a with-expression shares the same list instances.
/// </summary>
public record ExperienceDto
{
    public string Id { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty; // trap, workaround, best-practice, discovery
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Problem { get; init; } = string.Empty;
    public string Solution { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string CodeExample { get; init; } = string.Empty;
    public string EventNarrative { get; init; } = string.Empty;
    public string EntityKey { get; init; } = string.Empty;
    /// <summary>
    /// Init only blocks replacing the list; items can still be added after construction.
    /// </summary>
    public List<string> Tags { get; init; } = [];
    public ExperienceContextDto? Context { get; init; }
    public List<string> RelatedFiles { get; init; } = [];
    public List<string> RelatedTools { get; init; } = [];
    public List<string> RelatedErrors { get; init; } = [];
    public double ConfidenceScore { get; init; } = 0.0;
    public int UsageCount { get; init; } = 0;
    public DateTime? LastRecalledAt { get; init; }
    public int PositiveFeedbackCount { get; init; } = 0;
    public int NegativeFeedbackCount { get; init; } = 0;
    public bool IsEmbedded { get; init; } = false;
    /// <summary>
    /// Used when no creator is given.
    /// </summary>
    public string CreatedBy { get; init; } = "system";
    public string? ProjectContext { get; init; }

    /// <summary>
    /// No initializer, so unset timestamps stay DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public double QualityScore { get; init; } = 0.0; // 0.0-1.0 composite quality
    
    // Version history tracking (null if first version)
    public string? ParentId { get; init; }
    public string? SupersedesId { get; init; }
    public List<string> AlternativeIds { get; init; } = []; // ALTERNATIVE_TO
    public List<string> ChildIds { get; init; } = []; // Experiences that derived from this

    // Identity and composition (ADR-021)
    public AgentAttributionDto? Attribution { get; init; }
    public List<AgentAttributionDto> Contributors { get; init; } = [];
}
