namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// A result event from a processing worker, routed as one family on the "worker.results" topic.
/// </summary>
public interface IWorkerResultEvent
{
    string EventId { get; }
    string EventType { get; }
    string? CorrelationId { get; set; }
    string? CausationId { get; set; }
    string ArtifactId { get; }
    string TenantId { get; }
}
