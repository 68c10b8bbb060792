using ValraVan.Application.Abstractions.Inbox;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Maps a UI <see cref="UiInboxViewFilter"/> to the canonical application
/// <see cref="InboxFilter"/> shape shared with the plugin MCP inbox/search
/// tools. Empty strings are normalised to <c>null</c> so the application-side
/// filter applies its defaults (e.g. inbox-only status).
/// </summary>
internal static class SavedViewFilter
{
    /// <summary>
    /// A null filter yields an all-default filter with LatestPerThread false and no excluded
    /// content types. The excluded list is passed through as is, so an empty list stays empty and
    /// does not become null.
    /// </summary>
    public static InboxFilter ToFilter(UiInboxViewFilter? f) => new()
    {
        Status = NullIfBlank(f?.Status),
        Priority = NullIfBlank(f?.Priority),
        ContentType = NullIfBlank(f?.ContentType),
        Source = NullIfBlank(f?.Source),
        Kind = NullIfBlank(f?.Kind),
        CanonicalTag = NullIfBlank(f?.CanonicalTag),
        Rows = ServerInboxService.ToRows(f?.Rows),
        LatestPerThread = f?.LatestPerThread ?? false,
        ExcludeContentTypes = f?.ExcludeContentTypes,
        Expression = NullIfBlank(f?.Expression)
    };

    /// <summary>
    /// Whitespace-only strings count as blank, so "  " means "no constraint".
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
