namespace ValraVan.SharedKernel;

/// <summary>
/// Result container for paginated queries.
/// </summary>
public class PagedResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();

    /// <summary>
    /// Total count of items across all pages.
    /// </summary>
    public long TotalCount { get; init; }

    /// <summary>
    /// Current page number (1-based).
    /// </summary>
    public int Page { get; init; }

    /// <summary>
    /// Items per page.
    /// </summary>
    public int PageSize { get; init; }

    /// <summary>
    /// Total page count.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 0;

    public bool HasPrevious => Page > 1;

    /// <summary>
    /// False on the last page, beyond it, and whenever TotalPages is 0.
    /// </summary>
    public bool HasNext => Page < TotalPages;
}
