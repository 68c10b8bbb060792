namespace ValraVan.Ambient.DataSource;

/// <summary>A vector store backend for semantic search, organised in named collections.</summary>
public interface ISemanticStorageBackend : IStorageBackend
{
    Task UpsertVectorAsync(string collectionName, string id, float[] vector,
        Dictionary<string, object>? metadata = null, CancellationToken cancellationToken = default);

    /// <summary>The nearest vectors to <paramref name="queryVector"/>, best first.</summary>
    Task<IEnumerable<VectorSearchResult>> SearchVectorsAsync(string collectionName, float[] queryVector,
        int limit = 10, Dictionary<string, object>? filter = null, CancellationToken cancellationToken = default);

    Task DeleteVectorAsync(string collectionName, string id, CancellationToken cancellationToken = default);

    Task UpsertBatchAsync(string collectionName,
        IEnumerable<(string id, float[] vector, Dictionary<string, object>? metadata)> records,
        CancellationToken cancellationToken = default);

    Task DeleteBatchAsync(string collectionName, IEnumerable<string> ids, CancellationToken cancellationToken = default);

    /// <summary>The stored vector and metadata, or null when the collection or id is missing.</summary>
    Task<(float[] vector, Dictionary<string, object> metadata)?> GetVectorAsync(
        string collectionName, string id, CancellationToken cancellationToken = default);

    /// <summary>Vector count and dimension, or null when the collection is missing.</summary>
    Task<(long vectorCount, int dimension)?> GetCollectionStatsAsync(
        string collectionName, CancellationToken cancellationToken = default);
}

/// <summary>One hit of a vector search.</summary>
public sealed record VectorSearchResult(string Id, float Score, Dictionary<string, object>? Metadata);
