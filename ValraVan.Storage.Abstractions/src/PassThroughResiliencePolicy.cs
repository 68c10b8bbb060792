namespace ValraVan.Storage.Abstractions;

using System.Threading;

/// <summary>
/// Pass-through resilience policy that executes operations directly without retries, timeouts, or circuit breakers.
/// Use this when resilience is handled by middleware, query executors, or external policies.
/// This follows the SRP pattern by separating resilience logic from the event bus.
/// </summary>
/// <remarks>
/// <para>
/// This policy allows providers to decouple event publishing from execution concerns.
/// </para>
/// <para>
/// Use cases for PassThroughResiliencePolicy:
/// - Error handling middleware manages resilience at a higher level
/// - QueryExecutor implementations handle retry logic internally
/// - External resilience libraries (Polly) manage retries independently
/// - Testing scenarios where you want to bypass retry logic
/// </para>
/// </remarks>
public sealed class PassThroughResiliencePolicy : IResiliencePolicy
{
    /// <summary>
    /// Singleton instance for shared use.
    /// PassThroughResiliencePolicy is stateless and thread-safe, making singleton ideal.
    /// </summary>
    public static readonly PassThroughResiliencePolicy Instance = new();

    /// <summary>
    /// Retry options disabled for pass-through.
    /// </summary>
    public RetryPolicyOptions Retry { get; } = new()
    {
        MaxRetries = 0
    };

    /// <summary>
    /// Timeout options with default values (no-op since timeout is not enforced in pass-through mode).
    /// </summary>
    /// <remarks>
    /// The returned options instance is mutable. Once this policy is passed to a resilience decorator
    /// or other component, its configuration should be treated as fixed and not modified further at runtime.
    /// </remarks>
    public TimeoutPolicyOptions Timeout { get; } = new();

    /// <summary>
    /// Circuit breaker options disabled for pass-through.
    /// </summary>
    public CircuitBreakerPolicyOptions CircuitBreaker { get; } = new()
    {
        Enabled = false
    };

    /// <summary>
    /// Bulkhead options disabled for pass-through.
    /// </summary>
    public BulkheadPolicyOptions Bulkhead { get; } = new()
    {
        Enabled = false
    };

    /// <summary>
    /// The private constructor keeps Instance the only object, so every caller shares the same
    /// Retry, Timeout, CircuitBreaker and Bulkhead option objects; changing one changes it for all.
    /// </summary>
    private PassThroughResiliencePolicy() { }

    /// <summary>
    /// Executes the operation directly without any resilience wrapper.
    /// </summary>
    public Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        // Null is rejected here, before the call, so the failure is a synchronous
        // ArgumentNullException rather than a faulted task.
        ArgumentNullException.ThrowIfNull(operation);
        // The task comes straight from the operation; exceptions and cancellation reach the caller
        // unchanged, with no retry or timeout applied.
        return operation(cancellationToken);
    }

    /// <summary>
    /// Executes the operation directly without any resilience wrapper.
    /// </summary>
    public Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        // Same null check as the generic overload, thrown synchronously before any work starts.
        ArgumentNullException.ThrowIfNull(operation);
        return operation(cancellationToken);
    }
}
