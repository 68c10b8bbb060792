/*
 * Exposes retry, timeout, circuit-breaker and bulkhead option sets. ExecuteAsync takes the
 * operation as a delegate that receives a CancellationToken, and has overloads for operations with
 * and without a result.
 */
namespace ValraVan.Storage.Abstractions;

public interface IResiliencePolicy
{
    RetryPolicyOptions Retry { get; }
    TimeoutPolicyOptions Timeout { get; }
    CircuitBreakerPolicyOptions CircuitBreaker { get; }
    BulkheadPolicyOptions Bulkhead { get; }

    Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default);

    Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default);
}
