using Dispatch;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// One historical event re-published by a replay job, routed on the "replay.{Target}" topic.
/// </summary>
[Event]
public class ReplayEnvelope
{
    public string EventData { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string ReplayJobId { get; init; } = string.Empty;
    public string OriginalEventId { get; init; } = string.Empty;
    public string OriginalAggregateId { get; init; } = string.Empty;
    /// <summary>Queue priority: "low", "normal" or "high".</summary>
    public string? Priority { get; init; }
    /// <summary>The replay's configuration overrides as camel-case JSON, or null.</summary>
    public string? Config { get; init; }
}
