/*
 * Classifies database exceptions by searching their message text for keywords, then picks a retry
 * delay from that classification. IsTransient combines the deadlock, serialization and
 * pool-exhaustion checks. GetRecommendedRetryDelay tests them in that same order, so a message
 * matching several checks gets the first match's delay.
 */
using System;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Default provider error detector that uses conservative detection strategies.
/// Works with any database provider but may not detect all provider-specific error types.
/// </summary>
public class DefaultProviderErrorDetector : IProviderErrorDetector
{
    public string ProviderName => "EfCore";

    public bool IsUniqueConstraintViolation(Exception exception)
    {
        // When an inner exception exists, only its message is searched and the outer message is
        // ignored.
        var message = exception.InnerException?.Message ?? exception.Message;
        return message.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("unique", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("23505", StringComparison.Ordinal); // PostgreSQL unique violation
    }

    public bool IsDeadlock(Exception exception)
    {
        // Lower-casing lets plain Contains match any casing. Unlike the unique-constraint check,
        // this one reads only the outer message.
        var message = exception.Message.ToLowerInvariant();
        return message.Contains("deadlock") ||
               message.Contains("was deadlocked");
    }

    public bool IsSerializationFailure(Exception exception)
    {
        var message = exception.Message.ToLowerInvariant();
        return message.Contains("serialization") ||
               message.Contains("concurrency") ||
               message.Contains("conflict");
    }

    public bool IsConnectionPoolExhausted(Exception exception)
    {
        var message = exception.Message.ToLowerInvariant();
        return message.Contains("connection pool") ||
               message.Contains("timeout getting connection") ||
               message.Contains("pool exhausted");
    }

    public bool IsTransient(Exception exception)
    {
        return IsDeadlock(exception) ||
               IsSerializationFailure(exception) ||
               IsConnectionPoolExhausted(exception);
    }

    public TimeSpan GetRecommendedRetryDelay(Exception exception, int retryAttempt)
    {
        if (IsDeadlock(exception))
        {
            // With a 1-based retryAttempt, attempt 3 waits 50 × 3 = 150 ms.
            return TimeSpan.FromMilliseconds(50 * retryAttempt); // Linear backoff for deadlocks
        }

        if (IsSerializationFailure(exception))
        {
            // Attempt 3 waits 200 × 2² = 800 ms.
            return TimeSpan.FromMilliseconds(200 * Math.Pow(2, retryAttempt - 1)); // Moderate exponential backoff
        }

        if (IsConnectionPoolExhausted(exception))
        {
            return TimeSpan.FromMilliseconds(500 * Math.Pow(2, retryAttempt - 1)); // Longer exponential backoff
        }

        // Used for exceptions matching none of the checks above: attempt 1 waits 100 ms and
        // attempt 4 waits 800 ms.
        return TimeSpan.FromMilliseconds(100 * Math.Pow(2, retryAttempt - 1)); // Standard exponential backoff
    }
}
