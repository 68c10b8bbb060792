/*
 * Maps workflow lifecycle events to routing keys made of three dot-separated segments: a fixed
 * prefix, the event name and the definition key. Segment lower-cases the definition key and
 * replaces '.', ' ', '#' and '*' with '_', so it stays one segment. A blank key becomes "unknown".
 */
using System;

namespace ValraVan.Workflow.Abstractions;

/// <summary>Routing-key scheme: workflow.{event}.{definition}.</summary>
public static class WorkflowRoutingKeys
{
    public const string Prefix = "workflow";
    public const string All = Prefix + ".*.*";

    // The routing key for a lifecycle event, or null for events that carry no routing meaning.
    public static string? Build(WorkflowEvent e, string definitionKey)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Any event type not listed yields null, and Build then returns no key.
        var evt = e switch
        {
            WorkflowStarted => "started",
            TokenMoved => "moved",
            TokenSplit => "split",
            TokensJoined => "joined",
            TokenCancelled => "cancelled",
            TokenSuspended => "suspended",
            TokenResumed => "resumed",
            EffectAttempted => "effect_attempted",
            EffectApplied => "effect_applied",
            EffectFailed => "effect_failed",
            EffectCompensated => "effect_compensated",
            CompensationFailed => "compensation_failed",
            WorkflowFailed => "failed",
            WorkflowCompleted => "completed",
            _ => null,
        };
        // Example: a TokenMoved event with definition key "Order Review.v2" gives
        // "workflow.moved.order_review_v2".
        return evt is null ? null : $"{Prefix}.{evt}.{Segment(definitionKey)}";
    }

    // A definition key as a single routing-key segment.
    public static string Segment(string value) =>
        string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.ToLowerInvariant().Replace('.', '_').Replace(' ', '_').Replace('#', '_').Replace('*', '_');
}
