using System.Text.Json;

namespace ValraVan.Plugin.GoogleDrive.Commands;

/// <summary>
/// One page of search or list results: a document per file, the page's own count and the token of
/// the next page (null on the last one).
/// </summary>
public sealed class GDriveCollectionResponse
{
    public List<JsonDocument> Items { get; init; } = [];
    public int TotalCount { get; init; }
    public string? NextPageToken { get; init; }
}

/// <summary>
/// File content read or exported as text, cut at 50,000 characters; <see cref="ContentLength"/>
/// keeps the full (or declared) length.
/// </summary>
public sealed class GDriveContentResponse
{
    public string FileId { get; init; } = string.Empty;
    public long ContentLength { get; init; }
    public string Content { get; init; } = string.Empty;
    public bool Truncated { get; init; }
}
