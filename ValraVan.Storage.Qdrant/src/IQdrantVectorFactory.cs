using ValraVan.Storage.Abstractions;
using Qdrant.Client;

namespace ValraVan.Storage.Qdrant;

/// <summary>
/// Registered as a singleton by UseQdrant, so one factory instance is shared by all callers. Stores
/// come from it either by explicit collection name or by tenant id.
/// </summary>
public interface IQdrantVectorFactory : IStorageConnectionManager
{
    /// <summary>
    /// Create the default vector store instance.
    /// </summary>
    IVectorStore CreateVectorStore();

    /// <summary>
    /// Create a vector store bound to a specific collection (tenant or static).
    /// </summary>
    IVectorStore CreateVectorStore(string collectionName);

    /// <summary>
    /// Create a vector store for a specific tenant – resolves collection name internally.
    /// </summary>
    IVectorStore CreateTenantVectorStore(string tenantId);

    /// <summary>
    /// Execute a raw operation against the QdrantClient (for advanced use cases).
    /// The operation receives the Qdrant gRPC client and cancellation token.
    /// </summary>
    Task<TResult> ExecuteAsync<TResult>(
        Func<QdrantClient, Task<TResult>> operation,
        CancellationToken cancellationToken = default);
}
