namespace ValraVan.Resilience;

/// <summary>
/// Configuration options for HTTP resilience policies
/// </summary>
public class HttpResilienceOptions
{
    /// <summary>
    /// Create options with specific retry and circuit breaker configuration
    /// </summary>
    /// <param name="maxRetryAttempts">Maximum number of retry attempts</param>
    /// <param name="timeoutSeconds">Timeout per attempt in seconds</param>
    /// <param name="failureThreshold">Circuit breaker failure threshold (0.0-1.0)</param>
    /// <param name="minimumThroughput">Minimum requests before circuit breaking</param>
    /// <param name="durationOfBreakSeconds">How long circuit stays open</param>
    /// <param name="additionalRetryStatusCodes">Additional HTTP status codes to retry on (beyond 503, 504)</param>
    public static HttpResilienceOptions Create(
        int maxRetryAttempts,
        int initialDelayMs,
        int maxDelayMs,
        int timeoutSeconds,
        double failureThreshold,
        int minimumThroughput,
        int durationOfBreakSeconds,
        params int[] additionalRetryStatusCodes) =>
        new()
        {
            Retry = new RetryOptions
            {
                MaxRetryAttempts = maxRetryAttempts,
                InitialDelayMs = initialDelayMs,
                MaxDelayMs = maxDelayMs
            },
            Timeout = new TimeoutOptions { TimeoutSeconds = timeoutSeconds },
            CircuitBreaker = new CircuitBreakerOptions
            {
                FailureThreshold = failureThreshold,
                MinimumThroughput = minimumThroughput,
                DurationOfBreakSeconds = durationOfBreakSeconds
            },
            AdditionalRetryStatusCodes = [..additionalRetryStatusCodes]
        };

    /// <summary>
    /// Each section starts with its own defaults, so a caller can replace one section and keep the
    /// others as they are.
    /// </summary>
    public RetryOptions Retry { get; set; } = new();
    public TimeoutOptions Timeout { get; set; } = new();
    public CircuitBreakerOptions CircuitBreaker { get; set; } = new();

    /// <summary>
    /// Additional HTTP status codes to retry on (beyond 503, 504)
    /// Use this to add service-specific error codes that should trigger retries
    /// </summary>
    public HashSet<int> AdditionalRetryStatusCodes { get; set; } = [];

    /// <summary>
    /// With the defaults, waits grow from 500 ms and double each retry: about 500, 1000 and 2000 ms
    /// across 3 retries. Jitter varies these, and no wait goes above 10000 ms.
    /// </summary>
    public class RetryOptions
    {
        /// <summary>
        /// This counts retries, not total calls, so 3 means up to 4 attempts.
        /// </summary>
        public int MaxRetryAttempts { get; set; } = 3;
        public int InitialDelayMs { get; set; } = 500;
        public int MaxDelayMs { get; set; } = 10000;
    }

    public class TimeoutOptions
    {
        public int TimeoutSeconds { get; set; } = 30;
    }

    public class CircuitBreakerOptions
    {
        /// <summary>
        /// This is a ratio from 0 to 1, not a percentage: 0.5 opens the circuit once half of the
        /// sampled attempts fail.
        /// </summary>
        public double FailureThreshold { get; set; } = 0.5; // 50% failure rate
        /// <summary>
        /// No failure rate is judged until at least this many attempts are sampled, so 9 failures
        /// out of 9 keep the circuit closed.
        /// </summary>
        public int MinimumThroughput { get; set; } = 10; // Minimum requests before evaluating
        public int DurationOfBreakSeconds { get; set; } = 30; // How long circuit stays open
    }
}
