namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request for <c>remember</c>. FocusId starts as <see cref="Focus"/>; the caller identity fields
/// are set by initializer.
/// </summary>
public record RememberRequest(
    string Key,
    string Content,
    string Type = "memory",
    string? Focus = null,
    string? Tags = null,
    string? Category = null,
    string? ParentIds = null)
{
    /// <summary>Focus to write into; null lets the handler derive one from the content.</summary>
    public string? FocusId { get; init; } = Focus;
    public string? UserId { get; init; }
    public string? ProjectId { get; init; }
    public IReadOnlyDictionary<string, object?>? Metadata { get; init; }
    public string? Source { get; init; }
    public float? Confidence { get; init; }
}

/// <summary>
/// Request for <c>explore</c>. Depth ("full" for the full view) falls back to <see cref="Level"/>.
/// </summary>
public record ExploreRequest(
    string Focus,
    string? Type = null,
    string? Depth = null,
    int? Limit = null,
    string? Level = null)
{
    public string? Depth { get; init; } = Depth ?? Level;
}

/// <summary>Request for <c>drill</c>: an id, optionally an item key within a focus.</summary>
public record DrillRequest(string Id, string? ItemKey = null, bool Recall = false);

/// <summary>Request for <c>similar</c>; <see cref="Query"/> is the search text.</summary>
public record SimilarRequest(
    string Content,
    string? Category = null,
    int? Limit = null,
    string? FocusKey = null,
    int? Include = null,
    int? Depth = null,
    bool? VectorSearch = null,
    double? Confidence = null,
    string? Tags = null,
    bool? Rerank = null)
{
    public string Query => Content;
}

/// <summary>Request for <c>forget</c>.</summary>
public record ForgetRequest(string Id);

/// <summary>Request for one bounded embedding pass.</summary>
public record EmbedRequest(int BatchSize = 50, int MaxTotal = 100);

/// <summary>Request to aggregate a focus into a digest.</summary>
public record AggregateRequest(string Focus);
