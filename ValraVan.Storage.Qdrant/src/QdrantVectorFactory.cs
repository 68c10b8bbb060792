using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Options;
using Qdrant.Client;

namespace ValraVan.Storage.Qdrant;

/// <summary>
/// Factory for creating Qdrant vector store instances.
/// </summary>
/// <param name="client">The Qdrant client.</param>
/// <param name="options">The Qdrant options.</param>
/// <param name="events">The event sink for resilience notifications.</param>
public class QdrantVectorFactory(QdrantClient client, IOptions<QdrantOptions> options, StorageInfrastructureEvents events)
    : StorageConnectionManagerBase, IQdrantVectorFactory
{
    /// <summary>
    /// Field initializers run in this order, so a null options throws here before the next line
    /// reads options!.Value.
    /// </summary>
    private readonly QdrantClient _client = client ?? throw new ArgumentNullException(nameof(client));
    private readonly QdrantOptions _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    /// <summary>
    /// A null events throws here, first, so the check on the next line never fires. This single
    /// policy instance is shared by every store the factory creates.
    /// </summary>
    private readonly QdrantResiliencePolicy _resiliencePolicy = new(options!.Value.Resilience, events ?? throw new ArgumentNullException(nameof(events)));
    private readonly StorageInfrastructureEvents _events = events ?? throw new ArgumentNullException(nameof(events));

    /// <inheritdoc />
    public override string ConnectionName => _options.Endpoint;

    /// <inheritdoc />
    public override string ProviderType => "Qdrant";

    /// <summary>
    /// Creates a vector store instance.
    /// </summary>
    /// <returns>A vector store instance.</returns>
    public IVectorStore CreateVectorStore()
    {
        ThrowIfDisposed();
        // Each call builds a new store, but it wraps the same client, options object and
        // resilience policy. Stores are cheap and hold no connection of their own.
        return new QdrantVectorStore(_client, Options.Create(_options), _resiliencePolicy);
    }

    /// <summary>
    /// Creates a vector store instance for a specific collection.
    /// </summary>
    /// <param name="collectionName">The collection name.</param>
    /// <returns>A vector store instance.</returns>
    public IVectorStore CreateVectorStore(string collectionName)
    {
        ThrowIfDisposed();
        // This builds a store exactly like the parameterless overload.
        return new QdrantVectorStore(_client, Options.Create(_options), _resiliencePolicy);
    }

    /// <summary>
    /// Creates a vector store instance for a tenant.
    /// </summary>
    /// <param name="tenantId">The tenant identifier.</param>
    /// <returns>A vector store instance.</returns>
    public IVectorStore CreateTenantVectorStore(string tenantId)
    {
        ThrowIfDisposed();
        return new QdrantVectorStore(_client, Options.Create(_options), _resiliencePolicy);
    }

    /// <summary>
    /// Executes an operation with a Qdrant client.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="operation">The operation to execute.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The operation result.</returns>
    public async Task<TResult> ExecuteAsync<TResult>(
        Func<QdrantClient, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The operation runs directly on the shared client. It gets no retries from the resilience
        // policy.
        return await operation(_client).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override async Task<HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The policy wraps the call below, so ResponseTime includes any retry attempts and delays.
        // A failure is reported only after the policy gives up.
        var startTime = DateTime.UtcNow;

        try
        {
            var collections = await _resiliencePolicy.ExecuteAsync(
                async (ct) => await _client.ListCollectionsAsync(ct).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);

            var responseTime = DateTime.UtcNow - startTime;
            Status = ConnectionStatus.Healthy;
            LastHealthCheck = DateTime.UtcNow;

            return new HealthCheckResult
            {
                IsHealthy = true,
                Message = "Qdrant connection healthy",
                ResponseTime = responseTime,
                Details = new Dictionary<string, object>
                {
                    ["Endpoint"] = _options.Endpoint,
                    ["CollectionCount"] = collections.Count,
                    ["ResilienceEnabled"] = true,
                    ["MaxRetries"] = _options.Resilience.Retry.MaxRetries
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is turned into an unhealthy result instead of
            // being rethrown. Status and LastHealthCheck are updated on both paths.
            var responseTime = DateTime.UtcNow - startTime;
            Status = ConnectionStatus.Unhealthy;
            LastHealthCheck = DateTime.UtcNow;

            return new HealthCheckResult
            {
                IsHealthy = false,
                Message = ex.Message,
                ResponseTime = responseTime,
                Details = new Dictionary<string, object>
                {
                    ["Error"] = ex.ToString()
                }
            };
        }
    }

    /// <inheritdoc />
    protected override IDisposable? Client => _client;
}
