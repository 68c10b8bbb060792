using System.ComponentModel.DataAnnotations;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request for graph traversal starting from a node.
/// </summary>
public record GraphTraverseRequest(
    [Required] [MinLength(1)] string ExperienceId,
    [Range(1, 5)] int Hops = 1,
    [Range(1, 1000)] int Limit = 50,
    string? MinStrength = null,
    [Range(1, 100)] int LinksPerNode = 5,
    bool IncludeAllLinks = false);

/// <summary>
/// Response containing graph traversal results.
/// </summary>
public record GraphTraverseResponse(
    string StartNode,
    int Hops,
    int Limit,
    bool LimitReached,
    string? MinStrength,
    int NodeCount,
    IReadOnlyList<GraphNode> Nodes,
    long DurationMs);

/// <summary>
/// A node in the graph with its relationships.
/// </summary>
public record GraphNode(
    string ExperienceId,
    string Title,
    string Category,
    IReadOnlyList<string> Tags,
    IReadOnlyList<GraphLink> OutgoingLinks,
    IReadOnlyList<GraphLink> IncomingLinks,
    DateTime? LinksComputedAt,
    int OutgoingLinkCount = 0,
    int IncomingLinkCount = 0);
