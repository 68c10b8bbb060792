namespace ValraVan.Application.Pipeline.Workers;
using System.Text.Json;
using Dispatch;
using ValraVan.Workflow.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Embedding worker command.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Chunks</strong> (<c>List&lt;ChunkInfo&gt;</c>): takes precedence over
/// <see cref="Content"/>. Each chunk is embedded individually and stored as a
/// separate Qdrant point with <c>{ ArtifactId, ChunkIndex, ChunkLabel, ChunkTag? }</c>
/// in the payload.
/// </para>
/// <para>
/// <strong>Fallback</strong>: if <see cref="Chunks"/> is null or empty, the
/// handler embeds <see cref="Content"/> as a single point.
/// </para>
/// </remarks>
[Command]
public class GenerateEmbeddingCommand
{
    /// <summary>
    /// Command correlation ID - not persisted to database.
    /// Required for acknowledgment tracking.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Chunk descriptors. Each entry becomes one Qdrant point keyed by
    /// <c>ChunkIndex</c>. Null or empty triggers the single-point fallback path
    /// (embeds <see cref="Content"/> once).
    /// </summary>
    public List<ChunkInfo>? Chunks { get; init; }

    /// <summary>
    /// Extra payload fields merged onto every Qdrant point this command writes
    /// (both the chunk path and the single-point fallback).
    /// Null/empty leaves the payload as built.
    /// </summary>
    public Dictionary<string, object>? Metadata { get; init; }

    /// <summary>
    /// The focused vector this upsert belongs to: the registry key
    /// ("artifacts", "commands", "chunks", tenant:xxx, collection:xxx,
    /// entity_tag:xxx).
    /// </summary>
    public string? FocusKey { get; init; }

    /// <summary>
    /// The artifact's own coordinates, merged into every upsert's payload.
    /// Null leaves the payload as produced.
    /// </summary>
    public string? FocusItemKey { get; init; }
    /// <summary>
    /// FocusTags and FocusItemType stay null unless set; nothing in this class fills or validates
    /// them.
    /// </summary>
    public string? FocusTags { get; init; }
    public string? FocusItemType { get; init; }

    /// <summary>
    /// Command ID - auto-generated UUID for unique command tracking.
    /// </summary>
    public string CommandId { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Artifact ID containing the content.
    /// </summary>
    public string ArtifactId { get; init; } = string.Empty;

    /// <summary>
    /// Tenant ID for multi-tenancy.
    /// </summary>
    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// The text content to generate embedding for.
    /// </summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>
    /// Model to use for embedding generation.
    /// </summary>
    public string Model { get; init; } = "snowflake-arctic-embed";

    /// <summary>
    /// Target collection in vector database.
    /// </summary>
    public string TargetCollection { get; init; } = "artifacts";

    /// <summary>
    /// Priority level (1-10, lower is higher priority).
    /// </summary>
    public byte Priority { get; init; } = 5;
}

/// <summary>
/// Generate structured context extraction command.
/// Uses Ollama to extract semantic information from content.
/// </summary>
[Command]
public class ExtractContextCommand
{
    /// <summary>
    /// Command correlation ID - not persisted to database.
    /// Required for acknowledgment tracking.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Command ID - auto-generated UUID for unique command tracking.
    /// </summary>
    public string CommandId { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Artifact ID being processed.
    /// </summary>
    public string ArtifactId { get; init; } = string.Empty;

    /// <summary>
    /// Tenant ID for multi-tenancy.
    /// </summary>
    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// Content to extract context from.
    /// </summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>
    /// Content type (text, json, xml, markdown, code, etc.).
    /// </summary>
    public string ContentType { get; init; } = "text";

    /// <summary>
    /// Ollama model to use for extraction (default: llama3.2).
    /// </summary>
    public string Model { get; init; } = "llama3.2";

    /// <summary>
    /// Maximum content length to process.
    /// </summary>
    public int MaxContentLength { get; init; } = 16000;

    /// <summary>
    /// Priority level (1-10, lower is higher priority).
    /// </summary>
    public byte Priority { get; init; } = 5;
}

/// <summary>
/// Detect entities command.
///
/// Distinct from <see cref="ExtractContextCommand"/>: this one produces
/// content-role entities (<c>Person</c>, <c>Place</c>, <c>Event</c>, …),
/// while ExtractContext produces operational-role entities
/// (<c>Agent</c>, <c>Tool</c>, <c>Service</c>, …).
/// </summary>
[Command]
public class DetectEntitiesCommand
{
    /// <summary>
    /// Command correlation ID — not persisted to database.
    /// Required for acknowledgment tracking.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Command ID - auto-generated UUID for unique command tracking.
    /// </summary>
    public string CommandId { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Artifact ID whose content is being analysed.
    /// </summary>
    public string ArtifactId { get; init; } = string.Empty;

    /// <summary>
    /// Tenant ID for multi-tenancy.
    /// </summary>
    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// Content to detect entities from.
    /// </summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>
    /// Priority level (1-10, lower is higher priority).
    /// </summary>
    public byte Priority { get; init; } = 5;
}
