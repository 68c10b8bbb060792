using ValraVan.AI.Embeddings;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Structured LLM chat for heartbeat triage (GBNF / JSON-schema grammar). Kept in
/// Application so <see cref="EventAssessmentEngine"/>/<see cref="GenericAssessor"/> never
/// import ValraVan.AI.Infrastructure — the concrete adapter in HeartbeatModule
/// bridges this port to <c>IModelIntegration.ChatStructuredAsync</c> (grammar wire
/// convention). <see cref="ModelName"/> is the model the deep path runs on, surfaced
/// per event in the triage log.
/// </summary>
public interface ITriageChatClient
{
    /// <summary>
    /// This value is reported in the triage log for each event.
    /// </summary>
    string ModelName { get; }

    /// <summary>
    /// Returns null when the model produces no output that can be parsed as T.
    /// </summary>
    Task<T?> ChatStructuredAsync<T>(ChatRequest request, CancellationToken ct = default) where T : class;
}
