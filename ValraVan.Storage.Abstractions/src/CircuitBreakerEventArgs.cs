namespace ValraVan.Storage.Abstractions;

using ValraVan.SharedKernel;

/// <summary>
/// Event args for when the circuit breaker opens.
/// </summary>
public class CircuitBreakerOpenedEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the number of consecutive failures that triggered the circuit breaker.
    /// </summary>
    public int ConsecutiveFailures { get; init; }

    /// <summary>
    /// Gets the break duration.
    /// </summary>
    public TimeSpan BreakDuration { get; init; }

    /// <summary>
    /// Gets the exception that triggered the circuit breaker.
    /// </summary>
    public required Exception LastException { get; init; }

    /// <summary>
    /// Gets a sanitized error message safe for logging.
    /// </summary>
    public string SanitizedErrorMessage => ExceptionSanitizer.Sanitize(LastException);
}

/// <summary>
/// Event args for when the circuit breaker closes.
/// </summary>
public class CircuitBreakerClosedEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the duration the circuit was open.
    /// </summary>
    public TimeSpan DowntimeDuration { get; init; }

    /// <summary>
    /// Gets the number of failures during the downtime.
    /// </summary>
    public int FailuresDuringDowntime { get; init; }
}
