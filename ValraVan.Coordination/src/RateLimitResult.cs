using System;

namespace ValraVan.Coordination;

/// <summary>
/// Information about API-wide rate limit status.
/// </summary>
public record RateLimitResult
{
    /// <summary>
    /// Indicates whether the request was allowed.
    /// </summary>
    public bool IsAllowed { get; init; }

    /// <summary>
    /// The number of requests remaining before the limit is reached.
    /// </summary>
    public int Remaining { get; init; }

    /// <summary>
    /// The total request limit.
    /// </summary>
    public int Limit { get; init; }

    /// <summary>
    /// The timestamp when the rate limit window resets.
    /// </summary>
    public DateTimeOffset ResetAt { get; init; }

    /// <summary>
    /// The duration to wait before retrying (if denied).
    /// </summary>
    public TimeSpan RetryAfter { get; init; }

    /// <summary>
    /// The current request count in the window.
    /// </summary>
    public int CurrentCount { get; init; }

    /// <summary>
    /// Creates an allowed rate limit result.
    /// </summary>
    public static RateLimitResult Allowed(int remaining, int limit, DateTimeOffset resetAt, int currentCount) => new()
    {
        IsAllowed = true,
        Remaining = remaining,
        Limit = limit,
        ResetAt = resetAt,
        RetryAfter = TimeSpan.Zero,
        CurrentCount = currentCount
    };

    /// <summary>
    /// Creates a denied rate limit result.
    /// </summary>
    public static RateLimitResult Denied(int limit, DateTimeOffset resetAt, TimeSpan retryAfter, int currentCount) => new()
    {
        IsAllowed = false,
        Remaining = 0,
        Limit = limit,
        ResetAt = resetAt,
        RetryAfter = retryAfter,
        CurrentCount = currentCount
    };
}
