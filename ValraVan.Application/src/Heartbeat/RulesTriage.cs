/*
 * Classifies a system event into a triage tier using fixed rules and no model. Critical events
 * without an entity key escalate, other entity-less events stay silent, and events with an entity
 * key become notes whose urgency follows the priority hint. Every decision carries the same rules
 * tag and a category taken from the event source.
 */
using ValraVan.Application.Heartbeat.Models;

namespace ValraVan.Application.Heartbeat;

public static class RulesTriage
{
    public static TriageDecision Classify(SystemEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // The summary falls back from the event summary to the entity title, then to source and
        // event type; for example, source "ci" and type "build" give "ci build".
        var summary = !string.IsNullOrWhiteSpace(evt.Summary) ? evt.Summary
            : !string.IsNullOrWhiteSpace(evt.EntityTitle) ? evt.EntityTitle
            : $"{evt.Source} {evt.EventType}";

        var hasEntity = !string.IsNullOrWhiteSpace(evt.EntityKey);

        if (evt.PriorityHint == EventPriorityHint.Critical && !hasEntity)
            return new TriageDecision
            {
                Tier = "escalate", Summary = summary, Urgency = "high",
                Category = Category(evt), Tags = ["classifier:rules"],
                Reason = "Deterministic rules: the source marked this critical, and it is event-shaped (no standing entity) — something just broke."
            };

        if (!hasEntity)
            return new TriageDecision
            {
                Tier = "silent", Summary = summary, Urgency = "low",
                Category = Category(evt), Tags = ["classifier:rules"],
                Reason = "Deterministic rules: no entity key, so there is nothing to file knowledge against (pulses and health checks land here)."
            };

        return new TriageDecision
        {
            Tier = "note", Summary = summary, Urgency = evt.PriorityHint switch
            {
                EventPriorityHint.High => "medium",
                EventPriorityHint.Critical => "high",
                _ => "low"
            },
            Category = Category(evt), Tags = ["classifier:rules"], Reason = null
        };
    }

    /// <summary>
    /// The category is the lowercased source, or "general" when the source is null or blank.
    /// </summary>
    private static string Category(SystemEvent evt) =>
        string.IsNullOrWhiteSpace(evt.Source) ? "general" : evt.Source.ToLowerInvariant();
}
