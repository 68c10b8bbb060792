namespace ValraVan.Storage.Abstractions;

using ValraVan.SharedKernel;

/// <summary>
/// Event args for retry attempts.
/// </summary>
public class RetryAttemptEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the current attempt number (1-based).
    /// </summary>
    public int AttemptNumber { get; init; }

    /// <summary>
    /// Gets the maximum number of attempts.
    /// </summary>
    public int MaxAttempts { get; init; }

    /// <summary>
    /// Gets the delay before this retry.
    /// </summary>
    public TimeSpan BackoffDelay { get; init; }

    /// <summary>
    /// Gets the exception that triggered the retry.
    /// </summary>
    public required Exception Exception { get; init; }

    /// <summary>
    /// Gets a sanitized error message safe for logging.
    /// </summary>
    public string SanitizedErrorMessage => ExceptionSanitizer.Sanitize(Exception);

    /// <summary>
    /// Gets the backoff strategy used.
    /// </summary>
    public BackoffStrategy Strategy { get; init; }
}
