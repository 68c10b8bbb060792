using System;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Per-silent-event-bucket aggregate: a count by (source, category) with the
/// latest timestamp and a sample summary.
/// </summary>
public sealed record UiSilentEventBucket(
    string Source,
    string Category,
    int Count,
    DateTime LatestAt,
    string SampleSummary);

/// <summary>
/// Heartbeat memory entry as displayed in the UI.
/// </summary>
public sealed record UiHeartbeatMemoryEntry(
    string Summary,
    string Tier,
    DateTime At);

/// <summary>
/// Histogram for the memory list — counts by tier.
/// </summary>
public sealed record UiHeartbeatHistogram(
    int Total,
    int Silent,
    int Note,
    int Escalate,
    int Unknown);

/// <summary>
/// A triage agent the user can query for an assessment of a silent event
/// payload.
/// </summary>
public sealed record UiTriageAgent(string AgentId, string DisplayName);

/// <summary>
/// Triage agent's structured assessment of a payload, as displayed in the
/// UI: assessment + suggestedAction + urgency, with Error describing a
/// failed call.
/// </summary>
public sealed record UiAgentPov(
    bool Ok,
    string Assessment,
    string SuggestedAction,
    string Urgency,
    string Error);

/// <summary>
/// A single content-type filter the UI can apply. OnAggregates / OnEvents
/// indicate which silent-events lists the filter can match.
/// </summary>
public sealed record UiInboxContentType(
    string Value,
    bool OnAggregates,
    bool OnEvents);
