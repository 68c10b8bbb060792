using Npgsql;
using System;
using System.Data.Common;

namespace ValraVan.Storage.EfCore.Postgres;

/// <summary>
/// Error detector for PostgreSQL (Npgsql) provider.
/// Recognizes PostgreSQL-specific SqlState codes and connection pool exhaustion.
/// </summary>
public class PostgresErrorDetector : IProviderErrorDetector
{
    public string ProviderName => "Postgres";

    public bool IsUniqueConstraintViolation(Exception exception)
    {
        // PostgreSQL unique_violation: 23505
        var npgsqlEx = FindNpgsqlException(exception);
        // FindNpgsqlException walks InnerException, so an Npgsql error wrapped by EF Core still
        // matches.
        return npgsqlEx?.SqlState == "23505";
    }

    public bool IsDeadlock(Exception exception)
    {
        // PostgreSQL deadlock_detected: 40P01
        var npgsqlEx = FindNpgsqlException(exception);
        return npgsqlEx?.SqlState == "40P01";
    }

    public bool IsSerializationFailure(Exception exception)
    {
        // PostgreSQL serialization_failure: 40001
        // This often occurs with Serializable isolation level
        var npgsqlEx = FindNpgsqlException(exception);
        return npgsqlEx?.SqlState == "40001";
    }

    /// <summary>
    /// Returns the outermost NpgsqlException in the inner-exception chain, or null if there is
    /// none.
    /// </summary>
    private static NpgsqlException? FindNpgsqlException(Exception exception)
    {
        Exception? current = exception;
        while (current != null)
        {
            if (current is NpgsqlException npgsqlException)
            {
                return npgsqlException;
            }
            current = current.InnerException;
        }
        return null;
    }

    /// <summary>
    /// Matching is by message text, so a change in Npgsql's wording changes the result.
    /// </summary>
    public bool IsConnectionPoolExhausted(Exception exception)
    {
        // Connection pool exhaustion errors are NOT database errors - they're thrown by Npgsql
        // when trying to get a connection from the pool. They have no SqlState.
        
        var npgsqlEx = FindNpgsqlException(exception);
        // Any Npgsql error that carries a SqlState comes from the server and is never counted as
        // pool exhaustion.
        if (npgsqlEx != null)
        {
            // Npgsql pool errors have no SqlState and specific message patterns
            if (npgsqlEx.SqlState != null)
                return false;

            var message = npgsqlEx.Message;
            
            // Common Npgsql connection pool exhaustion messages
            return message.Contains("connection pool") ||
                   message.Contains("timeout") ||
                   message.Contains("exhausted");
        }

        // Also check for TimeoutException, which Npgsql throws when pool acquisition times out
        if (exception is TimeoutException)
            return true;

        // Check for InvalidOperationException with timeout message
        if (exception is InvalidOperationException invalidOp)
        {
            return invalidOp.Message.Contains("connection pool") ||
                   invalidOp.Message.Contains("timeout while getting");
        }

        return false;
    }

    /// <summary>
    /// Pool exhaustion is the only non-Npgsql case treated as transient.
    /// </summary>
    public bool IsTransient(Exception exception)
    {
        var npgsqlEx = FindNpgsqlException(exception);
        if (npgsqlEx != null)
        {
            // PostgreSQL transient errors
            return npgsqlEx.IsTransient ||
                   IsDeadlock(exception) ||
                   IsSerializationFailure(exception) ||
                   IsConnectionPoolExhausted(exception) ||
                   IsConnectionError(npgsqlEx);
        }

        // Check for non-database transient errors
        return IsConnectionPoolExhausted(exception);
    }

    /// <summary>
    /// Classes 08 and 53 are matched by prefix, so every code in those classes counts.
    /// </summary>
    private static bool IsConnectionError(NpgsqlException exception)
    {
        // PostgreSQL connection error codes (Class 08)
        return exception.SqlState?.StartsWith("08", StringComparison.Ordinal) == true ||
               // PostgreSQL "cannot connect now" codes
               exception.SqlState?.StartsWith("53", StringComparison.Ordinal) == true ||
               // Other connection-related errors
               exception.SqlState == "57P01" || // admin_shutdown
               exception.SqlState == "57P02" || // crash_shutdown
               exception.SqlState == "57P03";   // cannot_connect_now
    }

    /// <summary>
    /// retryAttempt is taken to start at 1; with 0 the exponential cases return half their base
    /// delay and the deadlock case returns zero.
    /// </summary>
    public TimeSpan GetRecommendedRetryDelay(Exception exception, int retryAttempt)
    {
        // Order matters: one exception is classed by the first matching rule, and deadlock is
        // checked first.
        if (IsDeadlock(exception))
        {
            // Deadlocks get short delay as retry often succeeds immediately
            return TimeSpan.FromMilliseconds(50 * retryAttempt);
        }

        if (IsSerializationFailure(exception))
        {
            // Serialization failures need exponential backoff
            return TimeSpan.FromMilliseconds(200 * Math.Pow(2, retryAttempt - 1));
        }

        if (IsConnectionPoolExhausted(exception))
        {
            // Pool exhaustion needs longer delays as connections clear up
            return TimeSpan.FromMilliseconds(500 * Math.Pow(2, retryAttempt - 1));
        }

        var npgsqlEx = FindNpgsqlException(exception);
        if (npgsqlEx != null && IsConnectionError(npgsqlEx))
        {
            // Connection errors need longer delays for recovery
            return TimeSpan.FromMilliseconds(300 * Math.Pow(2, retryAttempt - 1));
        }

        // Default exponential backoff for other errors
        return TimeSpan.FromMilliseconds(200 * Math.Pow(2, retryAttempt - 1));
    }
}
