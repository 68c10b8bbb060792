/*
 * Holds the settings ApplicationResiliencePolicy reads to build its retry, timeout and
 * circuit-breaker strategies. Each section starts with defaults, so an unset section still yields
 * usable values.
 */
namespace ValraVan.Application.Resilience;

/// <summary>
/// Configuration for application-layer resilience policies.
/// </summary>
public class ApplicationResilienceOptions
{
    public RetryOptions Retry { get; set; } = new();
    public TimeoutOptions Timeout { get; set; } = new();
    public CircuitBreakerOptions CircuitBreaker { get; set; } = new();

    public class RetryOptions
    {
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
        /// This is a ratio of handled failures among sampled calls, so 0.5 opens at half.
        /// </summary>
        public double FailureThreshold { get; set; } = 0.5;
        public int MinimumThroughput { get; set; } = 10;
        public int DurationOfBreakSeconds { get; set; } = 30;
    }
}
