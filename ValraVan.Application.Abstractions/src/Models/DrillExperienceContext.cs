/*
 * Positional record that groups optional links from an experience to tickets, projects, commits,
 * pull requests, affected systems and error codes.
 */
namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Every member is nullable, so a null means the detail is absent, not an empty list.
/// </summary>
public record DrillExperienceContext(
    IReadOnlyList<string>? RelatedTickets,
    IReadOnlyList<string>? RelatedProjects,
    IReadOnlyList<string>? GitHubCommits,
    string? GitHubRepository,
    IReadOnlyList<string>? PullRequests,
    IReadOnlyList<string>? AffectedSystems,
    IReadOnlyList<string>? ErrorCodes,
    string? Environment,
    int? ResolutionTimeMinutes);
