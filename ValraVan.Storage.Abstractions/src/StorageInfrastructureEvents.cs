namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Event bus implementation for storage infrastructure events.
/// Publishes strongly-typed events for connection pool health, query execution, and circuit breaker state.
/// </summary>
/// <remarks>
/// <para>
/// This class acts as the central event hub for infrastructure-level storage events.
/// Providers and consumers use these events to monitor and react to storage infrastructure conditions.
/// </para>
/// <para>
/// All event args classes use a shared base class <see cref="StorageInfrastructureEventArgs"/>.
/// </para>
/// </remarks>
public class StorageInfrastructureEvents : IStorageInfrastructureEvents
{
    /// <summary>
    /// Raised when the connection pool is exhausted (all connections in use).
    /// Monitor this event to detect resource pressure before failures cascade.
    /// </summary>
    public event EventHandler<ConnectionPoolExhaustedEventArgs>? ConnectionPoolExhausted;

    /// <summary>
    /// Raised when a connection is successfully acquired from the pool.
    /// Use this to monitor connection acquisition latency and pool utilization.
    /// </summary>
    public event EventHandler<ConnectionAcquiredEventArgs>? ConnectionAcquired;

    /// <summary>
    /// Raised when a connection is returned to the pool.
    /// Track connection hold duration to detect long-running operations.
    /// </summary>
    public event EventHandler<ConnectionReleasedEventArgs>? ConnectionReleased;

    /// <summary>
    /// Raised when a query execution fails.
    /// Distinguish transient failures (will retry) from permanent failures (will not retry).
    /// </summary>
    public event EventHandler<QueryExecutionFailedEventArgs>? QueryExecutionFailed;

    /// <summary>
    /// Raised when a query execution succeeds (after potential retries).
    /// Track execution latency and retry rates for performance monitoring.
    /// </summary>
    public event EventHandler<QueryExecutionSucceededEventArgs>? QueryExecutionSucceeded;

    /// <summary>
    /// Raised when the circuit breaker opens (all requests immediately fail).
    /// This indicates a degraded storage backend.
    /// </summary>
    public event EventHandler<CircuitBreakerOpenedEventArgs>? CircuitBreakerOpened;

    /// <summary>
    /// Raised when the circuit breaker closes (normal operation resumes).
    /// The gap between Opened and Closed events indicates downtime duration.
    /// </summary>
    public event EventHandler<CircuitBreakerClosedEventArgs>? CircuitBreakerClosed;

    /// <summary>
    /// Raised when a retry attempt is about to be made.
    /// </summary>
    public event EventHandler<RetryAttemptEventArgs>? RetryAttempt;

    /// <inheritdoc />
    public void RaiseConnectionPoolExhausted(ConnectionPoolExhaustedEventArgs args) =>
        ConnectionPoolExhausted?.Invoke(this, args);

    /// <inheritdoc />
    public void RaiseConnectionAcquired(ConnectionAcquiredEventArgs args) =>
        ConnectionAcquired?.Invoke(this, args);

    /// <inheritdoc />
    public void RaiseConnectionReleased(ConnectionReleasedEventArgs args) =>
        ConnectionReleased?.Invoke(this, args);

    /// <inheritdoc />
    public void RaiseQueryExecutionFailed(QueryExecutionFailedEventArgs args) =>
        QueryExecutionFailed?.Invoke(this, args);

    /// <inheritdoc />
    public void RaiseQueryExecutionSucceeded(QueryExecutionSucceededEventArgs args) =>
        QueryExecutionSucceeded?.Invoke(this, args);

    /// <inheritdoc />
    public void RaiseCircuitBreakerOpened(CircuitBreakerOpenedEventArgs args) =>
        CircuitBreakerOpened?.Invoke(this, args);

    /// <inheritdoc />
    public void RaiseCircuitBreakerClosed(CircuitBreakerClosedEventArgs args) =>
        CircuitBreakerClosed?.Invoke(this, args);

    /// <inheritdoc />
    public void RaiseRetryAttempt(RetryAttemptEventArgs args) =>
        RetryAttempt?.Invoke(this, args);
}
