using System;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Connection-pool, resilience, and query lifecycle notifications for hosts and instrumentation hooks.
/// All events default to no subscribers; subscribe with <c>+=</c>.
/// </summary>
public interface IStorageInfrastructureEvents
{
    /// <summary>
    /// Handlers are invoked on the thread that raised the event, so a slow subscriber delays the
    /// storage operation.
    /// </summary>
    event EventHandler<ConnectionPoolExhaustedEventArgs>? ConnectionPoolExhausted;
    event EventHandler<ConnectionAcquiredEventArgs>? ConnectionAcquired;
    event EventHandler<ConnectionReleasedEventArgs>? ConnectionReleased;
    event EventHandler<QueryExecutionFailedEventArgs>? QueryExecutionFailed;
    event EventHandler<QueryExecutionSucceededEventArgs>? QueryExecutionSucceeded;
    event EventHandler<CircuitBreakerOpenedEventArgs>? CircuitBreakerOpened;
    event EventHandler<CircuitBreakerClosedEventArgs>? CircuitBreakerClosed;
    event EventHandler<RetryAttemptEventArgs>? RetryAttempt;
}
