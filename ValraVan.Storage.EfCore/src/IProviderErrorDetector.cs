using System;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Interface for detecting provider-specific error types and transient failures.
/// Implement this interface to add support for different database providers (SQL Server, PostgreSQL, SQLite, etc.).
/// </summary>
public interface IProviderErrorDetector
{
    /// <summary>
    /// Determines if the exception represents a unique constraint violation.
    /// </summary>
    /// <param name="exception">The exception to check</param>
    /// <returns>True if this is a unique constraint violation</returns>
    bool IsUniqueConstraintViolation(Exception exception);

    /// <summary>
    /// Determines if the exception represents a database deadlock.
    /// </summary>
    /// <param name="exception">The exception to check</param>
    /// <returns>True if this is a deadlock error</returns>
    bool IsDeadlock(Exception exception);

    /// <summary>
    /// Determines if the exception represents a serialization failure.
    /// </summary>
    /// <param name="exception">The exception to check</param>
    /// <returns>True if this is a serialization failure</returns>
    bool IsSerializationFailure(Exception exception);

    /// <summary>
    /// Determines if the exception represents a connection pool exhaustion.
    /// </summary>
    /// <param name="exception">The exception to check</param>
    /// <returns>True if this is a connection pool exhaustion error</returns>
    bool IsConnectionPoolExhausted(Exception exception);

    /// <summary>
    /// Determines if the exception is a transient failure that should be retried.
    /// </summary>
    /// <param name="exception">The exception to check</param>
    /// <returns>True if the operation should be retried</returns>
    bool IsTransient(Exception exception);

    /// <summary>
    /// Determines if the exception is safe to retry as a WRITE UNIT. A deadlock
    /// or serialization failure is an optimistic-concurrency collision: the
    /// database rolled the unit back as a whole, so re-running it from the top
    /// reads current state again — exactly what a lost write race wants.
    /// Connection-pool exhaustion is deliberately excluded: that calls for
    /// backpressure, not an immediate retry against the pool that just gave out.
    /// Only meaningful for units that are PURE DATABASE WORK; anything carrying a
    /// side effect must not be replayed on this basis.
    /// </summary>
    public bool IsContention(Exception exception)
    {
        // Because this is a default interface method, it is reachable only through an
        // IProviderErrorDetector reference and not through the implementing class. Connection-pool
        // exhaustion is left out of this check, even though IsTransient includes it, so a caller
        // that retries only on contention will never replay a write just because the pool was
        // exhausted.
        return IsDeadlock(exception) || IsSerializationFailure(exception);
    }

    /// <summary>
    /// Gets the recommended retry delay for a transient error.
    /// </summary>
    /// <param name="exception">The exception that occurred</param>
    /// <param name="retryAttempt">The current retry attempt number (1-based)</param>
    /// <returns>The recommended delay before retrying</returns>
    TimeSpan GetRecommendedRetryDelay(Exception exception, int retryAttempt);

    /// <summary>
    /// Gets the name of the database provider this detector handles.
    /// </summary>
    string ProviderName { get; }
}
