namespace ValraVan.Storage.GFS3;

using ValraVan.Storage.Abstractions;

/// <summary>
/// Every implementation shares one client through the connection manager, which owns its lifetime.
/// </summary>
public interface IGFS3BlobFactory : IStorageConnectionManager
{
    /// <summary>
    /// Creates a blob store instance
    /// </summary>
    /// <returns>Blob store implementation</returns>
    IBlobStore CreateBlobStore();

    /// <summary>
    /// Creates a blob store instance with tenant isolation
    /// </summary>
    /// <param name="tenantId">Tenant identifier for isolation</param>
    /// <returns>Tenant-isolated blob store implementation</returns>
    IBlobStore CreateTenantBlobStore(string tenantId);

    /// <summary>
    /// Create a blob store instance for specific bucket
    /// </summary>
    IBlobStore CreateBlobStore(string bucketName);

    /// <summary>
    /// Execute a function with the underlying S3 client
    /// </summary>
    Task<TResult> ExecuteAsync<TResult>(
        Func<Amazon.S3.IAmazonS3, Task<TResult>> operation,
        CancellationToken cancellationToken = default);
}
