/*
 * Holds the settings for reaching Qdrant and shaping new collections, plus a nested group of
 * resilience settings. Property initializers supply every default except ApiKey and GrpcPort, so a
 * fresh instance passes validation. Validate checks a few top-level values and then delegates to
 * the resilience options when they are present. QdrantCollectionOperations reads UseOnDiskStorage
 * and the three Hnsw values each time it creates a collection.
 */
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.Qdrant;

public class QdrantOptions
{
    public string Endpoint { get; set; } = "localhost:6333";
    public bool UseHttps { get; set; } = true;
    public string? ApiKey { get; set; }
    public int? GrpcPort { get; set; }
    /// <summary>
    /// Separate from Resilience.Timeout.TimeoutMs. Both default to 30 seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public bool UseOnDiskStorage { get; set; } = true;
    public SimilarityMetric DefaultMetric { get; set; } = SimilarityMetric.Cosine;
    public int DefaultScrollBatchSize { get; set; } = 100;
    /// <summary>
    /// These three values are copied unchanged into HnswConfigDiff when a collection is created.
    /// Validate does not check them.
    /// </summary>
    public ulong HnswM { get; set; } = 32;
    public ulong HnswEfConstruct { get; set; } = 200;
    public ulong HnswFullScanThreshold { get; set; } = 10000;

    // Resilience options
    public QdrantResilienceOptions Resilience { get; set; } = new QdrantResilienceOptions();

    /// <summary>
    /// Throws ArgumentException at the first failure: a blank Endpoint, or a TimeoutSeconds or
    /// DefaultScrollBatchSize of zero or less. Other properties, such as ApiKey, GrpcPort and the
    /// Hnsw values, are not checked. A null Resilience is skipped, not rejected.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Endpoint))
        {
            throw new ArgumentException("Qdrant endpoint is required", nameof(Endpoint));
        }

        if (TimeoutSeconds <= 0)
        {
            throw new ArgumentException("Timeout must be positive", nameof(TimeoutSeconds));
        }

        if (DefaultScrollBatchSize <= 0)
        {
            throw new ArgumentException("Scroll batch size must be positive", nameof(DefaultScrollBatchSize));
        }

        Resilience?.Validate();
    }
}

/// <summary>
/// Groups per-policy settings with defaults built into initializers. Each sub-options object is
/// replaced as a whole when its property is set.
/// </summary>
public class QdrantResilienceOptions
{
    /// <summary>
    /// Retry policy configuration
    /// </summary>
    public RetryPolicyOptions Retry { get; set; } = new RetryPolicyOptions
    {
        MaxRetries = 3,
        BaseDelayMs = 150,
        MaxDelayMs = 8000,
        Strategy = BackoffStrategy.ExponentialWithJitter,
        UseJitter = true
    };

    /// <summary>
    /// Timeout policy configuration
    /// </summary>
    public TimeoutPolicyOptions Timeout { get; set; } = new TimeoutPolicyOptions
    {
        TimeoutMs = 30000,
        UsePessimisticTimeout = true
    };

    /// <summary>
    /// Circuit breaker policy configuration
    /// </summary>
    public CircuitBreakerPolicyOptions CircuitBreaker { get; set; } = new CircuitBreakerPolicyOptions
    {
        Enabled = true,
        FailureThreshold = 5,
        DurationOfBreakMs = 30000,
        MinimumThroughput = 10
    };

    /// <summary>
    /// Bulkhead (concurrency limit) policy configuration
    /// </summary>
    public BulkheadPolicyOptions Bulkhead { get; set; } = new BulkheadPolicyOptions
    {
        Enabled = true,
        MaxConcurrency = 25,
        MaxQueuedActions = 50
    };

    /// <summary>
    /// gRPC keepalive interval in seconds
    /// </summary>
    public int KeepAliveIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// gRPC keepalive timeout in seconds
    /// </summary>
    public int KeepAliveTimeoutSeconds { get; set; } = 20;

    /// <summary>
    /// Maximum number of concurrent streams for gRPC connection
    /// </summary>
    public int MaxConcurrentStreams { get; set; } = 100;

    /// <summary>
    /// Whether to retry on transient Unavailable gRPC status
    /// </summary>
    public bool RetryOnUnavailable { get; set; } = true;

    /// <summary>
    /// Whether to retry on transient ResourceExhausted gRPC status
    /// </summary>
    public bool RetryOnResourceExhausted { get; set; } = true;

    /// <summary>
    /// Throws at the first failing check. MaxRetries may be zero, while TimeoutMs, MaxConcurrency
    /// and KeepAliveIntervalSeconds must be at least 1. CircuitBreaker values, MaxQueuedActions,
    /// KeepAliveTimeoutSeconds and MaxConcurrentStreams are not checked.
    /// </summary>
    public void Validate()
    {
        if (Retry.MaxRetries < 0)
        {
            throw new ArgumentException("MaxRetries cannot be negative");
        }

        if (Timeout.TimeoutMs <= 0)
        {
            throw new ArgumentException("TimeoutMs must be positive");
        }

        if (Bulkhead.MaxConcurrency <= 0)
        {
            throw new ArgumentException("MaxConcurrency must be positive");
        }

        if (KeepAliveIntervalSeconds <= 0)
        {
            throw new ArgumentException("KeepAliveIntervalSeconds must be positive");
        }
    }
}
