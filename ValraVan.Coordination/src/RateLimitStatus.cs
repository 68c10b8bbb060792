using System;

namespace ValraVan.Coordination;

/// <summary>
/// Represents the current rate limit status for an identifier.
/// </summary>
public record RateLimitStatus
{
    /// <summary>
    /// The number of requests remaining in the current window.
    /// </summary>
    public int Remaining { get; init; }

    /// <summary>
    /// The total request limit for the window.
    /// </summary>
    public int Limit { get; init; }

    /// <summary>
    /// The timestamp when the current window resets.
    /// </summary>
    public DateTimeOffset ResetAt { get; init; }

    /// <summary>
    /// The current request count in the window.
    /// </summary>
    public int CurrentCount { get; init; }

    /// <summary>
    /// Indicates whether the limit has been exceeded.
    /// </summary>
    public bool IsExceeded => Remaining <= 0;
}
