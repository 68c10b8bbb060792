namespace ValraVan.Storage.Abstractions;

/// <summary>Retry settings of a storage resilience policy.</summary>
public class RetryPolicyOptions
{
    /// <summary>Retries after the first attempt; 0 disables retrying.</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>Delay before the first retry, in milliseconds.</summary>
    public int BaseDelayMs { get; set; } = 200;

    /// <summary>Upper bound of any retry delay, in milliseconds.</summary>
    public int MaxDelayMs { get; set; } = 10000;

    /// <summary>How the delay grows between retries.</summary>
    public BackoffStrategy Strategy { get; set; } = BackoffStrategy.ExponentialWithJitter;

    /// <summary>Whether a random jitter is added to each delay.</summary>
    public bool UseJitter { get; set; } = true;
}

/// <summary>Timeout settings of a storage resilience policy.</summary>
public class TimeoutPolicyOptions
{
    /// <summary>Time limit of one attempt, in milliseconds.</summary>
    public int TimeoutMs { get; set; } = 30000;

    /// <summary>Whether the timeout abandons an operation that ignores its cancellation token.</summary>
    public bool UsePessimisticTimeout { get; set; }
}

/// <summary>Circuit breaker settings of a storage resilience policy.</summary>
public class CircuitBreakerPolicyOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>Failures reported as having opened the circuit.</summary>
    public int FailureThreshold { get; set; } = 5;

    /// <summary>How long the circuit stays open, in milliseconds.</summary>
    public int DurationOfBreakMs { get; set; } = 30000;

    /// <summary>Calls sampled before the circuit may open.</summary>
    public int MinimumThroughput { get; set; } = 10;
}

/// <summary>Bulkhead (concurrency limit) settings of a storage resilience policy.</summary>
public class BulkheadPolicyOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>Calls allowed to run at once.</summary>
    public int MaxConcurrency { get; set; } = 25;

    /// <summary>Calls allowed to wait for a slot; further calls are rejected.</summary>
    public int MaxQueuedActions { get; set; } = 50;
}
