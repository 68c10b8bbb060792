/*
 * Holds the connection settings and resilience policy settings bound for the GFS3 provider, with
 * defaults for a local endpoint over HTTPS. Validate checks these settings and also calls the
 * nested resilience check. The builder reads Endpoint, the keys, UseSSL, Region and
 * RequestTimeoutSeconds to build the S3 client. The factory's health check reports
 * Resilience.Retry.MaxRetries.
 */
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.GFS3;

public class GFS3Options
{
    public string Endpoint { get; set; } = "https://localhost:9000";
    public string AccessKey { get; set; } = "";
    public string SecretKey { get; set; } = "";
    /// <summary>
    /// The builder turns this into the client's UseHttp flag as its negation, and presigned URLs
    /// pick HTTP or HTTPS from that flag.
    /// </summary>
    public bool UseSSL { get; set; } = true;
    public string? DefaultBucket { get; set; }
    public string Region { get; set; } = "us-east-1";
    /// <summary>
    /// The builder converts this to a TimeSpan in seconds for the client timeout. Validate rejects
    /// zero and negative values.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Resilience policies configuration
    /// </summary>
    public GFS3ResilienceOptions Resilience { get; set; } = new();

    /// <summary>
    /// Throws ArgumentException naming the first invalid property. It checks the endpoint, then the
    /// keys, then the timeout, then the resilience settings. Empty or whitespace strings count as
    /// missing.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Endpoint))
            throw new ArgumentException("GFS3 endpoint is required", nameof(Endpoint));

        if (string.IsNullOrWhiteSpace(AccessKey))
            throw new ArgumentException("GFS3 access key is required", nameof(AccessKey));

        if (string.IsNullOrWhiteSpace(SecretKey))
            throw new ArgumentException("GFS3 secret key is required", nameof(SecretKey));

        if (RequestTimeoutSeconds <= 0)
            throw new ArgumentException("Request timeout must be positive", nameof(RequestTimeoutSeconds));

        // This is null-conditional, so a Resilience set to null skips the nested checks instead of
        // throwing.
        Resilience?.Validate();
    }
}

public class GFS3ResilienceOptions
{
    /// <summary>
    /// Retry policy configuration
    /// </summary>
    public RetryPolicyOptions Retry { get; set; } = new()
    {
        MaxRetries = 3,
        BaseDelayMs = 500,
        MaxDelayMs = 30000,
        Strategy = BackoffStrategy.ExponentialWithJitter,
        UseJitter = true
    };

    /// <summary>
    /// Timeout policy configuration
    /// </summary>
    public TimeoutPolicyOptions Timeout { get; set; } = new()
    {
        TimeoutMs = 60000,
        UsePessimisticTimeout = true
    };

    /// <summary>
    /// Circuit breaker policy configuration
    /// </summary>
    public CircuitBreakerPolicyOptions CircuitBreaker { get; set; } = new()
    {
        Enabled = true,
        FailureThreshold = 5,
        DurationOfBreakMs = 30000,
        MinimumThroughput = 10
    };

    /// <summary>
    /// Bulkhead policy configuration
    /// </summary>
    public BulkheadPolicyOptions Bulkhead { get; set; } = new()
    {
        Enabled = true,
        MaxConcurrency = 25,
        MaxQueuedActions = 50
    };

    /// <summary>
    /// Enable rate limit handling (503, 429 responses)
    /// </summary>
    public bool EnableRateLimitBackoff { get; set; } = true;

    /// <summary>
    /// Maximum consecutive 503 retries before giving up
    /// </summary>
    public int Max503Retries { get; set; } = 5;

    /// <summary>
    /// Maximum consecutive 429 retries before giving up
    /// </summary>
    public int Max429Retries { get; set; } = 5;

    /// <summary>
    /// Multiplier for exponential backoff on rate limit errors
    /// </summary>
    public double RateLimitBackoffMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Checks only the retry counts, the timeout and bulkhead concurrency. Circuit breaker values,
    /// delays and the backoff multiplier pass unchecked. The checks run in order, and the first
    /// failure throws.
    /// </summary>
    public void Validate()
    {
        if (Retry.MaxRetries < 0)
            throw new ArgumentException("MaxRetries cannot be negative");

        if (Timeout.TimeoutMs <= 0)
            throw new ArgumentException("TimeoutMs must be positive");

        if (Bulkhead.MaxConcurrency <= 0)
            throw new ArgumentException("MaxConcurrency must be positive");

        if (Max503Retries < 0)
            throw new ArgumentException("Max503Retries cannot be negative");

        if (Max429Retries < 0)
            throw new ArgumentException("Max429Retries cannot be negative");
    }
}
