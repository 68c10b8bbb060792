using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Options;

namespace ValraVan.Storage.GFS3;

/// <summary>
/// GFS3 blob storage factory implementing IGFS3BlobFactory
/// Acts as a connection manager for GFS3 blob storage
/// </summary>
public class GFS3BlobFactory : StorageConnectionManagerBase, IGFS3BlobFactory
{
    private readonly IAmazonS3 _client;
    private readonly GFS3Options _options;
    private readonly StorageInfrastructureEvents _events;

    /// <summary>
    /// Every argument is required; the options value is read once here, so later option changes are
    /// not seen by this instance.
    /// </summary>
    public GFS3BlobFactory(IAmazonS3 client, IOptions<GFS3Options> options, StorageInfrastructureEvents events)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _events = events ?? throw new ArgumentNullException(nameof(events));
    }

    public override string ConnectionName => _options.Endpoint;
    public override string ProviderType => "GFS3";

    /// <summary>
    /// Create a blob store instance
    /// </summary>
    public IBlobStore CreateBlobStore()
    {
        ThrowIfDisposed();

        // Each call returns a new store over the shared client; disposing the factory disposes
        // that client under every store handed out.
        return new GFS3BlobStore(_client);
    }

    /// <summary>
    /// Create a blob store instance for specific bucket
    /// </summary>
    public IBlobStore CreateBlobStore(string bucketName)
    {
        // The bucket name is not used, so the store is not bound to it and every call still names
        // its bucket.
        ThrowIfDisposed();
        return new GFS3BlobStore(_client);
    }

    /// <summary>
    /// Create a blob store instance with tenant isolation
    /// </summary>
    public IBlobStore CreateTenantBlobStore(string tenantId)
    {
        // The tenant id is not used; the returned store is the same as the one from the
        // parameterless overload.
        ThrowIfDisposed();
        return new GFS3BlobStore(_client);
    }

    /// <summary>
    /// Execute a function with the underlying S3 client
    /// </summary>
    public async Task<TResult> ExecuteAsync<TResult>(Func<IAmazonS3, Task<TResult>> operation, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The cancellation token is not passed to the operation, so the caller must capture its
        // own token inside the delegate.
        return await operation(_client);
    }

    /// <summary>
    /// Perform a health check on the GFS3 connection
    /// </summary>
    public override async Task<ValraVan.SharedKernel.HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Timing starts before the try so the failure branch can report how long the attempt took
        // before it threw.
        var startTime = DateTime.UtcNow;

        try
        {
            // List buckets to check connectivity
            var response = await _client.ListBucketsAsync(cancellationToken);
            var responseTime = DateTime.UtcNow - startTime;

            // Status and LastHealthCheck are updated on both outcomes, so they always reflect the
            // most recent check.
            Status = ConnectionStatus.Connected;
            LastHealthCheck = DateTime.UtcNow;

            return new ValraVan.SharedKernel.HealthCheckResult
            {
                IsHealthy = true,
                Message = "GFS3 connection healthy",
                ResponseTime = responseTime,
                Details = new Dictionary<string, object>
                {
                    ["Endpoint"] = _options.Endpoint,
                    ["ResilienceEnabled"] = true,
                    ["MaxRetries"] = _options.Resilience.Retry.MaxRetries
                }
            };
        }
        catch (Exception ex)
        {
            var responseTime = DateTime.UtcNow - startTime;
            Status = ConnectionStatus.Error;
            LastHealthCheck = DateTime.UtcNow;

            return new ValraVan.SharedKernel.HealthCheckResult
            {
                IsHealthy = false,
                Message = ex.Message,
                ResponseTime = responseTime,
                Details = new Dictionary<string, object> { ["Error"] = ex.ToString() }
            };
        }
    }

    protected override IDisposable? Client => _client;
}
