namespace ValraVan.Application.Abstractions.Replay;

/// <summary>
/// One row of a timeline; Source decides how Type and Payload are read.
/// </summary>
public sealed record FocusTimelineEntry
{
    /// <summary>
    /// Sort key for FocusTimeline.Entries, which are ordered ascending by this value.
    /// </summary>
    public required DateTime Timestamp { get; init; }
    public required FocusTimelineSource Source { get; init; }

    /// <summary>
    /// The raw thing that generated this entry. For DirectInput, dispatch EventType
    /// (e.g. "valravan.focus.direct_input"). For PluginWebhook, dispatch EventType
    /// (e.g. "gitlab.push"). For InferenceLoop, commit Action (e.g. "commit_brief").
    /// </summary>
    public required string Type { get; init; }
    /// <summary>
    /// Optional correlation ids; any may be null.
    /// </summary>
    public string? AgentId { get; init; }
    public string? RunId { get; init; }
    public string? OtelTraceId { get; init; }
    public string? OtelSpanId { get; init; }

    /// <summary>
    /// Trimmed, source-specific payload. For direct input, full Content and
    /// Transactions. For webhooks, {eventName, deliveryId, subject}. For
    /// inference commits, {brief, commit, reconciliation, receipts}. Kept
    /// trimmed so a 500-entry timeline stays under ~500KB.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Payload { get; init; }
}
