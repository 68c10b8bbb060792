namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// Only Title must be set; every other member may be omitted and falls back to the defaults below
/// or to null.
/// </summary>
public sealed record PluginInboxDraft
{
    /// <summary>
    /// required forces every initializer to set Title, but it does not reject an empty string.
    /// </summary>
    public required string Title { get; init; }
    public string? Summary { get; init; }
    public string ContentType { get; init; } = "generic";
    /// <summary>
    /// The default is an empty JSON object, so a draft with no content still carries parseable
    /// JSON.
    /// </summary>
    public string ContentJson { get; init; } = "{}";
    public string Priority { get; init; } = "medium";

    /// <summary>
    /// Optional external provenance — identifies the source item in the remote system
    /// (e.g. JIRA issue key, ServiceNow incident number). When null, the pipeline generates a ULID.
    /// </summary>
    public string? SourceId { get; init; }

    /// <summary>
    /// Optional deep-link to the source item in the remote system.
    /// </summary>
    public string? SourceUrl { get; init; }

    /// <summary>
    /// Optional chain / run identifier from the remote system. When null, the pipeline generates a ULID.
    /// </summary>
    public string? CorrelationId { get; init; }

    /// <summary>
    /// Optional hint for routing rule evaluation.
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// Optional stable key used by the inbox aggregate strategy to group related items.
    /// </summary>
    public string? AggregateKey { get; init; }

    /// <summary>
    /// Optional label array forwarded to routing rules and aggregate projection.
    /// </summary>
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>
    /// Remote item's last-updated timestamp (from JIRA updated field, ServiceNow sys_updated_on, etc.).
    /// Bridge uses this to detect upstream changes and update local unclaimed items accordingly.
    /// </summary>
    public DateTime? RemoteUpdatedAt { get; init; }

    /// <summary>
    /// Optional concurrency token from the remote source (e.g. JIRA ETag header).
    /// When present, the job engine includes this in the If-Match header for optimistic concurrency.
    /// </summary>
    public string? RemoteVersion { get; init; }
}
