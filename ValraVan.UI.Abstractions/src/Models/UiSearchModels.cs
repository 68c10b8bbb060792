using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>Represents a search response for the UI layer.</summary>
public sealed record UiSearchResponse(string Query, int TotalResults, IReadOnlyList<UiSearchResult> Results, long DurationMs)
{
    /// <summary>The original search query string.</summary>
    public string Query { get; init; } = Query;

    /// <summary>Total number of matching results.</summary>
    public int TotalResults { get; init; } = TotalResults;

    /// <summary>Unified search results merged across experience, work order, and graph models.</summary>
    public IReadOnlyList<UiSearchResult> Results { get; init; } = Results;

    /// <summary>Time in milliseconds to execute the search.</summary>
    public long DurationMs { get; init; } = DurationMs;
}

/// <summary>Represents a unified search result.</summary>
public sealed record UiSearchResult(string Source, string Key, string Title, string Tags, string Preview, double Score, string Category)
{
    /// <summary>Source identifier (e.g. experience ID, work order correlation ID, context node ID).</summary>
    public string Source { get; init; } = Source;

    /// <summary>Key of the matched record.</summary>
    public string Key { get; init; } = Key;

    /// <summary>Title or short label of the result.</summary>
    public string Title { get; init; } = Title;

    /// <summary>Tags associated with the result.</summary>
    public string Tags { get; init; } = Tags;

    /// <summary>Content excerpt or preview.</summary>
    public string Preview { get; init; } = Preview;

    /// <summary>Relevance score derived from search ranking.</summary>
    public double Score { get; init; } = Score;

    /// <summary>Category of the result.</summary>
    public string Category { get; init; } = Category;
}

/// <summary>Represents a graph link from a drill entity to a connected experience.</summary>
public sealed record UiDrillGraphLink(string ExperienceId, string Title, string Relationship, string LinkType, double Confidence, double? Distance, IReadOnlyList<string> SharedTags)
{
    /// <summary>Entity identifier of the linked experience.</summary>
    public string ExperienceId { get; init; } = ExperienceId;

    /// <summary>Display title of the linked experience.</summary>
    public string Title { get; init; } = Title;

    /// <summary>Semantic classification of the link relationship.</summary>
    public string Relationship { get; init; } = Relationship;

    /// <summary>Structural or semantic type of the graph link.</summary>
    public string LinkType { get; init; } = LinkType;

    /// <summary>Strength of the link.</summary>
    public double Confidence { get; init; } = Confidence;

    /// <summary>Numeric link distance, if available.</summary>
    public double? Distance { get; init; } = Distance;

    /// <summary>Tags shared with the source drill entity.</summary>
    public IReadOnlyList<string> SharedTags { get; init; } = SharedTags;
}

/// <summary>Represents attribution metadata for a drill entry.</summary>
public sealed record UiDrillAttribution(string Agent, string Model, string Role, DateTime ContributedAt)
{
    /// <summary>Agent identifier.</summary>
    public string Agent { get; init; } = Agent;

    /// <summary>LLM model identifier.</summary>
    public string Model { get; init; } = Model;

    /// <summary>Role classification of the contributor.</summary>
    public string Role { get; init; } = Role;

    /// <summary>Timestamp when the attribution was recorded.</summary>
    public DateTime ContributedAt { get; init; } = ContributedAt;
}
