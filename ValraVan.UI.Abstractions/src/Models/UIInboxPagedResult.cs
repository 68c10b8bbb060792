namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Paged result of UI inbox items.
/// </summary>
public sealed class UiInboxPagedResult
{
    /// <summary>
    /// Total count of items in the inbox.
    /// </summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// Current page number.
    /// </summary>
    public int Page { get; init; }

    /// <summary>
    /// Page size used for paging.
    /// </summary>
    public int PageSize { get; init; }

    /// <summary>
    /// Items on the current page.
    /// </summary>
    public IReadOnlyList<UiInboxItem> Items { get; init; } = [];
}
