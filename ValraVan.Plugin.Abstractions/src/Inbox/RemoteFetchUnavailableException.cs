namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// Thrown by a context when the remote source is temporarily unavailable.
/// The job processor catches this and leaves the job claimed — it will be retried
/// after its TTL expires without counting as a failure or incrementing attempt count.
/// </summary>
public sealed class RemoteFetchUnavailableException : Exception
{
    /// <summary>
    /// RetryAfter is init-only, so set it in an object initializer at the throw site. When left
    /// unset it stays null.
    /// </summary>
    public RemoteFetchUnavailableException(string message) : base(message) { }

    /// <summary>
    /// Keeps the underlying failure reachable through InnerException.
    /// </summary>
    public RemoteFetchUnavailableException(string message, Exception innerException)
        : base(message, innerException) { }

    public RemoteFetchUnavailableException()
        : base("The remote source is temporarily unavailable.") { }

    /// <summary>
    /// When the remote source indicated it will be available again.
    /// Callers should respect this before the default TTL expiry.
    /// </summary>
    public DateTimeOffset? RetryAfter { get; init; }
}
