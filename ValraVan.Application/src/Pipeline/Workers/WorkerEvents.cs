/*
 * Declares the result events that workers emit: one per successful step (embedding, context
 * extraction, entity detection, OCR, chunking), one for a failed step, and one when an artifact
 * finishes the pipeline, plus a per-step summary record used by the last. Every event carries the
 * same identity fields: a fresh GUID EventId, an EventType defaulting to its class name, and
 * artifact and tenant ids fixed at initialization. Only CorrelationId and CausationId stay
 * settable, so they can be stamped on after the payload is built.
 */
using Dispatch;
using ValraVan.Domain.Events;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// Emitted when embedding generation completes successfully.
/// </summary>
[Event]
public class EmbeddingCompletedEvent : IWorkerResultEvent
{
    /// <summary>
    /// A new GUID string is drawn per instance, so each event built without an explicit id gets its
    /// own.
    /// </summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString();
    /// <summary>
    /// nameof yields the bare class name, here EmbeddingCompletedEvent, and follows any rename; an
    /// initializer may still override it.
    /// </summary>
    public string EventType { get; init; } = nameof(EmbeddingCompletedEvent);
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public List<string> VectorIds { get; init; } = new();
    public int Dimension { get; init; }
    public string Collection { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 1 and is not computed from VectorIds; an event for three chunks reports 1 unless
    /// the sender sets 3.
    /// </summary>
    public int ChunkCount { get; init; } = 1;
    public long DurationMs { get; init; }
}

/// <summary>
/// Emitted when LLM-based context extraction completes successfully.
/// </summary>
[Event]
public class ContextExtractedEvent : IWorkerResultEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString();
    public string EventType { get; init; } = nameof(ContextExtractedEvent);
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public List<string> KeyPoints { get; init; } = new();
    public List<string> Tags { get; init; } = new();
    public string Category { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public long DurationMs { get; init; }
}

/// <summary>
/// Emitted when entity extraction completes successfully.
/// </summary>
[Event]
public class EntitiesDetectedEvent : IWorkerResultEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString();
    public string EventType { get; init; } = nameof(EntitiesDetectedEvent);
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    /// <summary>
    /// Each key maps to a list of strings; the map starts empty rather than null, so an event with
    /// no findings enumerates as zero keys.
    /// </summary>
    public Dictionary<string, List<string>> Entities { get; init; } = new();
    public long DurationMs { get; init; }
}

/// <summary>
/// Emitted when OCR text extraction completes successfully.
/// </summary>
[Event]
public class OcrCompletedEvent : IWorkerResultEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString();
    public string EventType { get; init; } = nameof(OcrCompletedEvent);
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string ExtractedText { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 1 page; Confidence below defaults to 0 when the sender omits it.
    /// </summary>
    public int PageCount { get; init; } = 1;
    public float Confidence { get; init; }
    public long DurationMs { get; init; }
}

/// <summary>
/// Emitted when text chunking completes successfully.
/// </summary>
[Event]
public class ChunkingCompletedEvent : IWorkerResultEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString();
    public string EventType { get; init; } = nameof(ChunkingCompletedEvent);
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string Strategy { get; init; } = string.Empty;
    public List<ChunkInfo> Chunks { get; init; } = new();
    /// <summary>
    /// Set independently of Chunks and defaults to 0, not to Chunks.Count.
    /// </summary>
    public int ChunkCount { get; init; }
    public long DurationMs { get; init; }
}

/// <summary>
/// Emitted when any worker fails processing.
/// </summary>
[Event]
public class ProcessingFailedEvent : IWorkerResultEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString();
    public string EventType { get; init; } = nameof(ProcessingFailedEvent);
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string ProcessingType { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
    /// <summary>
    /// Null when no exception text is attached, unlike Error, which defaults to an empty string.
    /// </summary>
    public string? ExceptionDetails { get; init; }
    public int RetryCount { get; init; }
    /// <summary>
    /// Defaults to false, so a failure event built without it reads as not final.
    /// </summary>
    public bool IsFinal { get; init; }
}

/// <summary>
/// Emitted when an artifact has been fully processed through the pipeline.
/// </summary>
[Event]
public class ArtifactFullyProcessedEvent : IWorkerResultEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString();
    public string EventType { get; init; } = nameof(ArtifactFullyProcessedEvent);
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    /// <summary>
    /// Holds one ProcessingStepSummary per reported step; starts empty, so a zero-step completion
    /// is an empty list, not null.
    /// </summary>
    public List<ProcessingStepSummary> CompletedSteps { get; init; } = new();
    public long TotalDurationMs { get; init; }
    public bool IsSearchable { get; init; }
}

// ============================================================================
// Supporting Types
// ============================================================================

public class ProcessingStepSummary
{
    /// <summary>
    /// Success defaults to false and Error to null, so a summary built with only a name reads as a
    /// failed step with no message.
    /// </summary>
    public string StepName { get; init; } = string.Empty;
    public bool Success { get; init; }
    public long DurationMs { get; init; }
    public string? Error { get; init; }
}
