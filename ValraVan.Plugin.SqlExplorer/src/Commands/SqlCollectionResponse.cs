using System.Text.Json;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Generic result of a SQL query: the returned rows as JSON documents and the total row count.
/// </summary>
public sealed record SqlCollectionResponse
{
    /// <summary>
    /// This record never disposes these JsonDocuments; whoever holds the response must dispose
    /// them.
    /// </summary>
    public required IReadOnlyList<JsonDocument> Items { init; get; }
    public int TotalCount { init; get; }
}
