using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.ValueObjects;

/// <summary>
/// Rich context information extracted from experience conversations.
/// Captures metadata for better search and relationship discovery.
/// </summary>
public sealed record ExperienceContext : ValueObject
{
    /// <summary>Extracted Azure DevOps ticket numbers (e.g., ADO-12345)</summary>
    public IReadOnlyList<string> RelatedTickets { get; init; } = Array.Empty<string>();
    
    /// <summary>Extracted project references</summary>
    public IReadOnlyList<string> RelatedProjects { get; init; } = Array.Empty<string>();
    
    /// <summary>Extracted GitHub commit SHAs</summary>
    public IReadOnlyList<string> GitHubCommits { get; init; } = Array.Empty<string>();

    /// <summary>GitHub repository (e.g., "example-org/example-repo")</summary>
    public string? GitHubRepository { get; init; }

    /// <summary>Pull request numbers/URLs</summary>
    public IReadOnlyList<string> PullRequests { get; init; } = Array.Empty<string>();
    
    /// <summary>Azure resource IDs affected</summary>
    public IReadOnlyList<string> AffectedResources { get; init; } = Array.Empty<string>();

    /// <summary>Cloud provider (Azure, AWS, GCP)</summary>
    public string? CloudProvider { get; init; }

    /// <summary>Subscription ID if Azure</summary>
    public string? SubscriptionId { get; init; }
    
    /// <summary>Identified system components/services</summary>
    public IReadOnlyList<string> AffectedSystems { get; init; } = Array.Empty<string>();

    /// <summary>Identified error codes (e.g., HTTP 500, ERR_1234)</summary>
    public IReadOnlyList<string> ErrorCodes { get; init; } = Array.Empty<string>();
    
    /// <summary>HTTP status codes mentioned</summary>
    public IReadOnlyList<int> HttpStatusCodes { get; init; } = Array.Empty<int>();
    
    /// <summary>Resolution time in minutes</summary>
    public int? ResolutionTimeMinutes { get; init; }
    
    /// <summary>Team member references (e.g., @username)</summary>
    public IReadOnlyList<string> TeamMembers { get; init; } = Array.Empty<string>();
    
    /// <summary>Organization identifier</summary>
    public string? OrganizationId { get; init; }
    
    /// <summary>Organization name</summary>
    public string? OrganizationName { get; init; }
    
    /// <summary>Environment (dev/staging/prod)</summary>
    public string? Environment { get; init; }

    /// <summary>
    /// Creates a searchable text from all context for full-text search
    /// </summary>
    public string ToSearchableText()
    {
        // Only the fields checked below feed the search text. Repository, cloud provider,
        // subscription, organization and resolution time never appear in it.
        var parts = new List<string>();
        
        // Empty lists are skipped entirely, so a context with nothing set yields an empty string
        // rather than labels with no values.
        if (RelatedTickets.Count > 0)
            parts.Add($"Tickets: {string.Join(", ", RelatedTickets)}");
        
        if (RelatedProjects.Count > 0)
            parts.Add($"Projects: {string.Join(", ", RelatedProjects)}");
        
        if (GitHubCommits.Count > 0)
            parts.Add($"Commits: {string.Join(", ", GitHubCommits)}");
        
        if (PullRequests.Count > 0)
            parts.Add($"PRs: {string.Join(", ", PullRequests)}");
        
        if (AffectedResources.Count > 0)
            parts.Add($"Resources: {string.Join(", ", AffectedResources)}");
        
        if (AffectedSystems.Count > 0)
            parts.Add($"Systems: {string.Join(", ", AffectedSystems)}");
        
        if (ErrorCodes.Count > 0)
            parts.Add($"Errors: {string.Join(", ", ErrorCodes)}");
        
        if (HttpStatusCodes.Count > 0)
            parts.Add($"HTTP: {string.Join(", ", HttpStatusCodes)}");
        
        // Only the number of team members is written. Their handles never reach the searchable
        // text.
        if (TeamMembers.Count > 0)
            parts.Add($"Team: {TeamMembers.Count} members");
        
        // Environment is the only scalar included, and it is skipped when null or empty.
        if (!string.IsNullOrEmpty(Environment))
            parts.Add($"Environment: {Environment}");
        
        // Sections are joined by " | " and values inside a section by ", ". Values containing
        // those separators are not escaped. For example, tickets A and B with environment "prod"
        // give "Tickets: A, B | Environment: prod".
        return string.Join(" | ", parts);
    }
}
