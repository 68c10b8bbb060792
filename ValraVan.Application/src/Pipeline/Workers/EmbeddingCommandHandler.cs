/*
 * Turns the command into a list of (index, text, label, tag) pieces and makes sure the target
 * collection exists. All texts are then embedded in one batch call and upserted as one record per
 * piece, in the same order. Point ids are derived from artifact id and chunk index, so
 * re-embedding the same chunk upserts onto the same point. Any failure other than cancellation
 * becomes a published ProcessingFailedEvent instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;
using Dispatch;
using ValraVan.AI.Embeddings;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// Handles <see cref="GenerateEmbeddingCommand"/>: embeds each chunk (or, without chunks, the
/// content once), upserts one vector per piece into the target collection — created on first use
/// at the embedder's dimension — and publishes <see cref="EmbeddingCompletedEvent"/>, or
/// <see cref="ProcessingFailedEvent"/> when embedding or storing fails.
/// </summary>
public sealed class EmbeddingCommandHandler : ISendHandler<GenerateEmbeddingCommand>
{
    private readonly IEmbeddingService _embeddings;
    private readonly IVectorStore _vectors;
    private readonly IPublisher _publisher;
    private readonly ILogger<EmbeddingCommandHandler> _logger;

    public EmbeddingCommandHandler(IEmbeddingService embeddings, IVectorStore vectors, IPublisher publisher, ILogger<EmbeddingCommandHandler> logger)
    {
        _embeddings = embeddings;
        _vectors = vectors;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task HandleAsync(GenerateEmbeddingCommand message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A null or empty chunk list becomes a single piece: index 0, the whole Content, label
        // "content" and no tag.
        var pieces = message.Chunks is { Count: > 0 } chunks
            ? chunks.Select(c => (Index: c.ChunkIndex, Text: c.Content, Label: c.ChunkLabel, Tag: c.ChunkTag)).ToList()
            : [(0, message.Content, "content", (string?)null)];

        try
        {
            // A new collection takes the embedder's dimension and cosine similarity; an existing
            // one is used as is.
            if (!await _vectors.CollectionExistsAsync(message.TargetCollection, ct).ConfigureAwait(false))
            {
                await _vectors.CreateCollectionAsync(message.TargetCollection, _embeddings.GetEmbeddingDimension(), SimilarityMetric.Cosine, ct)
                    .ConfigureAwait(false);
            }

            // Records pair vectors[i] with pieces[i] by position, so this relies on one vector per
            // text, returned in input order.
            var vectors = await _embeddings.GenerateEmbeddingsAsync(pieces.Select(p => p.Text).ToList(), ct).ConfigureAwait(false);
            var records = pieces.Select((p, i) => new VectorRecord
            {
                Id = PointId(message.ArtifactId, p.Index),
                Vector = vectors[i],
                Metadata = Payload(message, p.Index, p.Label, p.Tag),
            }).ToList();
            await _vectors.UpsertBatchAsync(message.TargetCollection, records, ct).ConfigureAwait(false);

            // Dimension is the length of the first vector, or 0 when there are none. CausationId
            // ties the event back to the command.
            await _publisher.PublishAsync(new EmbeddingCompletedEvent
            {
                CorrelationId = message.CorrelationId,
                CausationId = message.CommandId,
                ArtifactId = message.ArtifactId,
                TenantId = message.TenantId,
                VectorIds = records.Select(r => r.Id).ToList(),
                Dimension = vectors.Count > 0 ? vectors[0].Length : 0,
                Collection = message.TargetCollection,
                Model = _embeddings.GetModelName(),
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // This catch covers collection creation, embedding and upsert, and also a failed
            // publish of the completion event.
            _logger.LogWarning(ex, "Embedding of artifact {ArtifactId} into {Collection} failed", message.ArtifactId, message.TargetCollection);
            await _publisher.PublishAsync(new ProcessingFailedEvent
            {
                CorrelationId = message.CorrelationId,
                CausationId = message.CommandId,
                ArtifactId = message.ArtifactId,
                TenantId = message.TenantId,
                ProcessingType = "embedding",
                Error = ex.Message,
                ExceptionDetails = ex.ToString(),
            }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>A stable point id per artifact chunk, in GUID form so every vector store accepts it.</summary>
    private static string PointId(string artifactId, int chunkIndex)
        => new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"{artifactId}:{chunkIndex}"))).ToString();

    /// <summary>
    /// Fixed keys go in first, then each focus field only when it is non-null, then the Metadata
    /// entries.
    /// </summary>
    private static Dictionary<string, object> Payload(GenerateEmbeddingCommand m, int index, string label, string? tag)
    {
        var payload = new Dictionary<string, object>
        {
            ["ArtifactId"] = m.ArtifactId,
            ["TenantId"] = m.TenantId,
            ["ChunkIndex"] = index,
            ["ChunkLabel"] = label,
        };
        if (tag is not null) payload["ChunkTag"] = tag;
        if (m.FocusKey is not null) payload["FocusKey"] = m.FocusKey;
        if (m.FocusItemKey is not null) payload["FocusItemKey"] = m.FocusItemKey;
        if (m.FocusTags is not null) payload["FocusTags"] = m.FocusTags;
        if (m.FocusItemType is not null) payload["FocusItemType"] = m.FocusItemType;
        // Metadata entries overwrite keys set earlier; for example, a Metadata "ChunkLabel"
        // replaces the piece's own label.
        foreach (var (key, value) in m.Metadata ?? []) payload[key] = value;
        return payload;
    }
}
