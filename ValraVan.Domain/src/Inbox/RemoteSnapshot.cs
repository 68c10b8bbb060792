/*
 * Immutable record of remote snapshot fields; only Title and Source must be set, and the rest
 * default to empty values or "medium".
 */
using System.Text.Json;

namespace ValraVan.Domain.Inbox;

/// <summary>
/// Fields Studio stores from a remote snapshot. Content is opaque JSON.
/// </summary>
public sealed record RemoteSnapshot
{
    public required string Title { get; init; }
    public string Summary { get; init; } = "";
    /// <summary>
    /// Unless a document is supplied, each instance parses its own empty object; record equality
    /// compares this document by reference.
    /// </summary>
    public JsonDocument ContentJson { get; init; } = JsonDocument.Parse("{}");
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string UserId { get; init; } = "";
    public string Priority { get; init; } = "medium";
    public required string Source { get; init; }
    public string Tier { get; init; } = "";
    public DateTime? RemoteUpdatedAt { get; init; }
    public string RemoteVersion { get; init; } = "";
    public string UnitOfWork { get; init; } = "";
    public string SourceUrl { get; init; } = "";
}
