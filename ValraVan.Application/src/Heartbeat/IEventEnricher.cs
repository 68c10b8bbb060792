using ValraVan.Application.Heartbeat.Models;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Extracts searchable text from an event's payload so the embedding/heuristic
/// stages see more than just source + type. Implementations live in
/// <c>Application.Heartbeat.Enrichers</c>. Must never throw.
/// </summary>
public interface IEventEnricher
{
    /// <summary>
    /// Name identifies which enricher produced the text.
    /// </summary>
    string Name { get; }

    /// <summary>Returns extracted text, or null/empty when this enricher has nothing.</summary>
    Task<string?> EnrichAsync(SystemEvent evt, CancellationToken ct);
}

/// <summary>
/// Records per-event provenance for the given triage tier and feeds the cross-event
/// pattern corpus so the GraphBuilder can later promote patterns into long-horizon
/// Experiences.
/// </summary>
public interface IEventMemoryWriter
{
    /// <summary>
    /// The tier is a free-form string naming the triage tier under which this event was judged.
    /// </summary>
    Task RecordAsync(SystemEvent evt, string tier, CancellationToken ct);
}

/// <summary>
/// Adapts webhook-shaped input on the escalation path onto the live-triage pipeline
/// — one assessment function, two entry contracts,
/// so a human-review item is judged by the same deep-model pass as an arriving event.
/// </summary>
public interface IWebhookEventTranslator
{
    /// <summary>
    /// This translates a webhook into a SystemEvent, letting an escalated item go through the same
    /// assessment as a live event.
    /// </summary>
    Task<SystemEvent> TranslateAsync(ValraVan.Webhook.Contracts.WebhookEvent webhook, CancellationToken ct = default);
}
