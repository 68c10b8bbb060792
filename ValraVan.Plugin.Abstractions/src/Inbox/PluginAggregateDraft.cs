namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// Key is required here, and this record has no SourceId, CorrelationId, Category or Tags members.
/// </summary>
public sealed record PluginAggregateDraft
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string? Summary { get; init; }
    public string ContentType { get; init; } = "generic";
    public string ContentJson { get; init; } = "{}";
    public string Priority { get; init; } = "medium";
    public DateTime? RemoteUpdatedAt { get; init; }
    /// <summary>
    /// Optional concurrency token from the remote source (e.g. JIRA ETag).
    /// Forwarded into constituent inbox events when this aggregate draft is ingested.
    /// </summary>
    public string? RemoteVersion { get; init; }
    public string? SourceUrl { get; init; }
}
