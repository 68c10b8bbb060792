using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Settings of <see cref="EfCoreResiliencePolicy"/>: the general retry, timeout, circuit breaker
/// and bulkhead, plus the separate deadlock retry.
/// </summary>
public class EfCoreResilienceOptions
{
    public RetryPolicyOptions Retry { get; set; } = new();
    public TimeoutPolicyOptions Timeout { get; set; } = new();
    public CircuitBreakerPolicyOptions CircuitBreaker { get; set; } = new();
    public BulkheadPolicyOptions Bulkhead { get; set; } = new();

    /// <summary>Whether deadlocks get their own quick retries inside one general attempt.</summary>
    public bool EnableDeadlockRetry { get; set; } = true;

    /// <summary>Deadlock retries after the first attempt.</summary>
    public int MaxDeadlockRetries { get; set; } = 3;

    /// <summary>Base delay of the linear deadlock backoff, in milliseconds.</summary>
    public int DeadlockRetryDelayMs { get; set; } = 50;

    /// <summary>Throws <see cref="ArgumentException"/> for a setting the policy cannot run with.</summary>
    public virtual void Validate()
    {
        if (Retry.MaxRetries < 0)
            throw new ArgumentException("MaxRetries cannot be negative");
        if (Timeout.TimeoutMs <= 0)
            throw new ArgumentException("TimeoutMs must be positive");
        if (Bulkhead.Enabled && Bulkhead.MaxConcurrency <= 0)
            throw new ArgumentException("MaxConcurrency must be positive");
        if (EnableDeadlockRetry && MaxDeadlockRetries <= 0)
            throw new ArgumentException("MaxDeadlockRetries must be positive when deadlock retry is enabled");
        if (DeadlockRetryDelayMs < 0)
            throw new ArgumentException("DeadlockRetryDelayMs cannot be negative");
    }
}
