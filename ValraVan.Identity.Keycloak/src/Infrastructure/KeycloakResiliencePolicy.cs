/*
 * Turns Keycloak-specific retry, timeout and circuit-breaker settings into the shared
 * HttpResiliencePolicy. The constructor converts the options once through ToHttpResilienceOptions
 * and builds the inner policy under the name "Keycloak Admin". ExecuteAsync then passes each
 * operation and its token to that policy unchanged.
 */
using Microsoft.Extensions.Logging;

namespace ValraVan.Identity.Keycloak.Infrastructure;

using ValraVan.Resilience;

/// <summary>
/// Keycloak-specific resilience policies backed by the shared <see cref="HttpResiliencePolicy"/>.
/// </summary>
public class KeycloakResiliencePolicy
{
    private readonly HttpResiliencePolicy _inner;

    public KeycloakResiliencePolicy(
        KeycloakResilienceOptions options,
        ILogger<KeycloakResiliencePolicy> logger)
    {
        // The options are read once, here, as plain values, so later changes to the options object
        // do not reach the policy that has been built.
        _inner = new HttpResiliencePolicy(
            options.ToHttpResilienceOptions(),
            "Keycloak Admin",
            logger);
    }

    public async Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        return await _inner.ExecuteAsync(operation, cancellationToken).ConfigureAwait(false);
    }
}

public class KeycloakResilienceOptions
{
    /// <summary>
    /// Each group starts with an instance, so the conversion can read its defaults when nothing
    /// assigns a group.
    /// </summary>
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
        public double FailureThreshold { get; set; } = 0.5;
        public int MinimumThroughput { get; set; } = 10;
        public int DurationOfBreakSeconds { get; set; } = 30;
    }

    /// <summary>
    /// The arguments are positional and must follow the order that Create expects; five of them are
    /// ints, so a swapped pair would still compile. With the defaults this passes 3 retries, delays
    /// of 500 to 10000 ms, a 30 s timeout, a 0.5 threshold with at least 10 calls, a 30 s break,
    /// and status 502.
    /// </summary>
    internal HttpResilienceOptions ToHttpResilienceOptions() =>
        HttpResilienceOptions.Create(
            Retry.MaxRetryAttempts,
            Retry.InitialDelayMs,
            Retry.MaxDelayMs,
            Timeout.TimeoutSeconds,
            CircuitBreaker.FailureThreshold,
            CircuitBreaker.MinimumThroughput,
            CircuitBreaker.DurationOfBreakSeconds,
            new[] { 502 }); // Keycloak may return 502
}
