namespace ValraVan.Application.Abstractions.Models;

/// <summary>DTO for <c>explore</c> — focus-scoped research items.</summary>
public record ExploreResponse(
    string Focus,
    string FocusText,
    string Status,
    int ItemCount,
    IReadOnlyList<FocusItemInfo> Items,
    IReadOnlyList<StashItemInfo> Stash,
    long DurationMs)
{
    /// <summary>
    /// Optional and outside the positional parameters, so it stays null unless set in an
    /// initializer.
    /// </summary>
    public IReadOnlyList<ExploreMemoryInfo>? Memories { get; init; }

    /// <summary>
    /// Set independently of Memories; defaults to zero when left out.
    /// </summary>
    public int MemoryCount { get; init; }
}

/// <summary>DTO for a memory entry returned by the explore tool.</summary>
public record ExploreMemoryInfo(
    string Id,
    string Preview,
    string Category,
    string ProducedBy,
    DateTime CreatedAt);
