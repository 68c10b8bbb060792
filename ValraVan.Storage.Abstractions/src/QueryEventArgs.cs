namespace ValraVan.Storage.Abstractions;

using ValraVan.SharedKernel;

/// <summary>
/// Event args for when a query execution fails.
/// </summary>
public class QueryExecutionFailedEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the exception that caused the failure.
    /// </summary>
    public required Exception Exception { get; init; }

    /// <summary>
    /// Gets a sanitized error message safe for logging.
    /// Redacts passwords, connection strings, and other sensitive data.
    /// </summary>
    public string SanitizedErrorMessage => ExceptionSanitizer.Sanitize(Exception);

    /// <summary>
    /// Gets the retry count before failure.
    /// </summary>
    public int RetryCount { get; init; }

    /// <summary>
    /// Gets the maximum retries configured.
    /// </summary>
    public int MaxRetries { get; init; }

    /// <summary>
    /// Gets a value indicating whether the operation will be retried.
    /// </summary>
    public bool WillRetry { get; init; }

    /// <summary>
    /// Gets the delay before next retry (if applicable).
    /// </summary>
    public TimeSpan? NextRetryDelay { get; init; }

    /// <summary>
    /// Gets the operation type (Insert, Update, Delete, Query).
    /// </summary>
    public string OperationType { get; init; } = string.Empty;

    /// <summary>
    /// Gets the query string (if available, for debugging).
    /// </summary>
    public string? Query { get; init; }
}

/// <summary>
/// Event args for when a query execution succeeds.
/// </summary>
public class QueryExecutionSucceededEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the execution time.
    /// </summary>
    public TimeSpan ExecutionTime { get; init; }

    /// <summary>
    /// Gets the operation type (Insert, Update, Delete, Query).
    /// </summary>
    public string OperationType { get; init; } = string.Empty;

    /// <summary>
    /// Gets the retry count (0 if no retries needed).
    /// </summary>
    public int RetryCount { get; init; }

    /// <summary>
    /// Gets the number of records affected (if applicable).
    /// </summary>
    public long? RecordsAffected { get; init; }
}
