using ValraVan.SharedKernel;

namespace ValraVan.Domain.ValueObjects;

/// <summary>
/// Graph relationship between experience nodes.
/// Types: Similarity (concept), Causal (A caused B), Temporal (A before B), Reference (explicit), Context (shared environment)
/// </summary>
public sealed record ExperienceGraphLink : ValueObject
{
    /// <summary>Unique identifier for this link</summary>
    public string Id { get; init; } = "";
    
    /// <summary>Source experience ID</summary>
    public string SourceId { get; init; } = string.Empty;
    
    /// <summary>Target experience ID</summary>
    public string TargetId { get; init; } = string.Empty;
    
    /// <summary>Link type for search ranking</summary>
    public GraphLinkType LinkType { get; init; }
    
    /// <summary>Relationship weights</summary>
    public string Relationship { get; init; } = "related";
    /// <summary>
    /// No range is enforced here. CreateNew stores whatever confidence it is given.
    /// </summary>
    public double Confidence { get; init; }
    /// <summary>
    /// Null when no distance was supplied. CreateNew never sets it.
    /// </summary>
    public double? Distance { get; init; }
    
    /// <summary>Tags shared between sources (not encrypted)</summary>
    public IReadOnlyList<string> SharedTags { get; init; } = [];
    
    /// <summary>Can agentic search traverse both directions</summary>
    public bool Bidirectional { get; init; } = true;
    
    /// <summary>Audit trail</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// CreateNew does not set this, so links from the factory always record "system".
    /// </summary>
    public string CreatedBy { get; init; } = "system";

    /// <summary>Provenance string - optional human readable explanation (e.g. "Shared error code")</summary>
    public string? Reason { get; init; }

    /// <summary>Factory for new links</summary>
    public static ExperienceGraphLink CreateNew(
        string sourceId,
        string targetId,
        GraphLinkType linkType,
        double confidence,
        string relationship = "related")
    {
        // Each call gets a fresh Guid. Two links between the same source and target therefore
        // still differ by Id. Bidirectional, CreatedAt and CreatedBy keep their defaults.
        return new ExperienceGraphLink
        {
            Id = Guid.NewGuid().ToString(),
            SourceId = sourceId,
            TargetId = targetId,
            LinkType = linkType,
            Confidence = confidence,
            Relationship = relationship
        };
    }
}
