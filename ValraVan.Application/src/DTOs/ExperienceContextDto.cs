namespace ValraVan.Application.DTOs;

/// <summary>
/// DTO for operational context and metadata.
/// </summary>
public record ExperienceContextDto
{
    /// <summary>
    /// Related ticket IDs (e.g., JIRA-1234, GITHUB-567).
    /// </summary>
    public IReadOnlyList<string> RelatedTickets { get; init; } = [];

    /// <summary>
    /// Related GitHub repository, project, or feature.
    /// </summary>
    public IReadOnlyList<string> RelatedProjects { get; init; } = [];

    /// <summary>
    /// GitHub commit hash(es) introducing/fixing the experience.
    /// </summary>
    public IReadOnlyList<string> GitHubCommits { get; init; } = [];

    /// <summary>
    /// GitHub repository (e.g., "owner/repo").
    /// </summary>
    public string? GitHubRepository { get; init; }

    /// <summary>
    /// GitHub pull request number(s).
    /// </summary>
    public IReadOnlyList<string> PullRequests { get; init; } = [];

    /// <summary>
    /// Affected azure resources (e.g., VMs, storage accounts).
    /// </summary>
    public IReadOnlyList<string> AffectedResources { get; init; } = [];

    /// <summary>
    /// CloudProvider being used (Azure, AWS, GCP, etc.).
    /// </summary>
    public string? CloudProvider { get; init; }

    /// <summary>
    /// Subscription / Account ID (cloud-agnostic).
    /// </summary>
    public string? SubscriptionId { get; init; }

    /// <summary>
    /// Affected systems (e.g., "Kubernetes", "PostgreSQL").
    /// </summary>
    public IReadOnlyList<string> AffectedSystems { get; init; } = [];

    /// <summary>
    /// Error codes (e.g., "ImageBackOff", "CrashLoopBackOff", "502 Bad Gateway").
    /// </summary>
    public IReadOnlyList<string> ErrorCodes { get; init; } = [];

    /// <summary>
    /// HTTP status codes involved.
    /// </summary>
    public IReadOnlyList<int> HttpStatusCodes { get; init; } = [];

    /// <summary>
    /// Time to resolution in minutes.
    /// </summary>
    public int? ResolutionTimeMinutes { get; init; }

    /// <summary>
    /// Team members involved (for attribution and learning).
    /// </summary>
    public IReadOnlyList<string> TeamMembers { get; init; } = [];

    /// <summary>
    /// Organization or tenant ID.
    /// </summary>
    public string? OrganizationId { get; init; }

    /// <summary>
    /// Organization display name (denormalized for search UI).
    /// </summary>
    public string? OrganizationName { get; init; }

    /// <summary>
    /// Environment this experience was captured in (production, staging, dev).
    /// </summary>
    public string? Environment { get; init; }
}

/// <summary>
/// Request to search experiences semantically.
/// </summary>
public record SearchExperienceRequest
{
    /// <summary>
    /// Natural language search query (semantic similarity search).
    /// </summary>
    public string Query { get; set; } = string.Empty;

    /// <summary>
    /// Optional category filter ("deployment", "database", etc.).
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Maximum number of results to return.
    /// </summary>
    public int Limit { get; set; } = 10;

    /// <summary>
    /// Minimum confidence score threshold (0.0-1.0).
    /// </summary>
    public double MinConfidence { get; set; } = 0.0;
}

/// <summary>
/// Single search result from experience search.
/// </summary>
public record ExperienceSearchResult
{
    /// <summary>
    /// Unique experience ID.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Title of the experience.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Category or type of problem.
    /// </summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>
    /// Problem statement.
    /// </summary>
    public string Problem { get; init; } = string.Empty;

    /// <summary>
    /// Solution implemented.
    /// </summary>
    public string Solution { get; init; } = string.Empty;

    /// <summary>
    /// How similar this result is to the query (0.0-1.0).
    /// </summary>
    public double SimilarityScore { get; init; }

    /// <summary>
    /// Confidence in this experience's accuracy (0.0-1.0).
    /// </summary>
    public double ConfidenceScore { get; init; }

    /// <summary>
    /// Quality score of the experience (0.0-1.0).
    /// </summary>
    public double QualityScore { get; init; }

    /// <summary>
    /// Tags for filtering and categorization.
    /// </summary>
    public List<string> Tags { get; init; } = [];

    /// <summary>
    /// How many times this experience has been retrieved.
    /// </summary>
    public int UsageCount { get; init; }

    /// <summary>
    /// Parent experience ID.
    /// </summary>
    public string? ParentId { get; init; }

    /// <summary>
    /// If this experience supersedes an older one, the ID of the old one.
    /// </summary>
    public string? SupersedesId { get; init; }

    /// <summary>
    /// References to alternative experiences with similar solutions.
    /// </summary>
    public List<string> AlternativeIds { get; init; } = [];
}
