using ValraVan.Domain.ValueObjects;

namespace ValraVan.Domain.Entities;

/// <summary>
/// Represents a node in the experience graph - bi-directional links between experiences.
/// Links are computed asynchronously by a background indexer when experiences are added/updated.
/// </summary>
public sealed record ExperienceGraphNode
{
    /// <summary>
    /// The experience this node represents.
    /// </summary>
    public string ExperienceId { get; init; } = string.Empty;

    /// <summary>
    /// Title of the experience.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Category of the experience.
    /// </summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>
    /// Tags associated with the experience.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Outgoing links - experiences this node links TO.
    /// </summary>
    public IReadOnlyList<ExperienceGraphLink> OutgoingLinks { get; init; } = Array.Empty<ExperienceGraphLink>();

    /// <summary>
    /// Incoming links - experiences that link TO this node.
    /// </summary>
    public IReadOnlyList<ExperienceGraphLink> IncomingLinks { get; init; } = Array.Empty<ExperienceGraphLink>();

    /// <summary>
    /// Timestamp when links were last computed.
    /// </summary>
    public DateTime? LinksComputedAt { get; init; }

    /// <summary>
    /// Indicates if this node needs link recomputation.
    /// </summary>
    public bool NeedsRecomputation { get; init; } = true;
}
