using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>Rich external system context for an enhanced experience node.</summary>
public sealed record UiDrillExperienceContext(
    IReadOnlyList<string> RelatedTickets,
    IReadOnlyList<string> RelatedProjects,
    IReadOnlyList<string> GitHubCommits,
    string? GitHubRepository,
    IReadOnlyList<string> PullRequests,
    IReadOnlyList<string> AffectedSystems,
    IReadOnlyList<string> ErrorCodes,
    string? Environment,
    int? ResolutionTimeMinutes);

/// <summary>One traversal result: a start node and the nodes reached within the given number of hops.</summary>
public sealed record UiGraphTraverseResponse(
    string StartNode,
    int Hops,
    int NodeCount,
    IReadOnlyList<UiGraphNode> Nodes);

/// <summary>Node record for a traversal result.</summary>
public sealed record UiGraphNode(
    string ExperienceId,
    string Title,
    string Category,
    IReadOnlyList<string> Tags,
    IReadOnlyList<UiGraphLink> OutgoingLinks,
    IReadOnlyList<UiGraphLink> IncomingLinks);

/// <summary>Directed relationship edge in a traversal result.</summary>
public sealed record UiGraphLink(
    string SourceId,
    string TargetId,
    string Relationship,
    string LinkType,
    double Confidence,
    double? Distance,
    IReadOnlyList<string> SharedTags);
