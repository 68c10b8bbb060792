using System.Text.Json;

namespace ValraVan.Plugin.GitHub.Commands;

/// <summary>
/// One page of list or search results: the items, the total GitHub reports (or the page's own
/// count when it reports none) and the next page number, null on the last page.
/// </summary>
public sealed class GitHubCollectionResponse
{
    public List<JsonDocument> Items { get; init; } = [];
    public int TotalCount { get; init; }
    public string? NextPageToken { get; init; }
}
