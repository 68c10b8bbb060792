namespace ValraVan.Coordination;

/// <summary>
/// Thrown when a distributed lock cannot be acquired within a specified timeout.
///
/// Two distinct causes share this exception type and MUST be distinguishable:
///
/// - CONTENTION: the store is healthy and just reported the lock is already
///   held. <see cref="StoreUnreachable"/> is false.
/// - UNREACHABLE: the store could not even be queried. <see cref="StoreUnreachable"/>
///   is true, and the inner exception is the real store error.
///
/// The distinction is load-bearing for operators AND for callers: an unreachable
/// store is a configuration or infrastructure fault, not ordinary contention.
/// </summary>
public class LockAcquisitionException : Exception
{
    public string LockKey { get; }
    public TimeSpan Timeout { get; }

    /// <summary>
    /// Contention case: no inner error, so StoreUnreachable stays false.
    /// </summary>
    public LockAcquisitionException(string lockKey, TimeSpan timeout)
        : base($"Failed to acquire lock '{lockKey}' within {timeout.TotalSeconds:F1} seconds.")
    {
        LockKey = lockKey;
        Timeout = timeout;
    }

    /// <summary>
    /// An inner exception alone does not mark the store unreachable; StoreUnreachable stays false
    /// here too.
    /// </summary>
    public LockAcquisitionException(string lockKey, TimeSpan timeout, Exception innerException)
        : base($"Failed to acquire lock '{lockKey}' within {timeout.TotalSeconds:F1} seconds.", innerException)
    {
        LockKey = lockKey;
        Timeout = timeout;
    }

    /// <summary>
    /// Private so only Unreachable can set StoreUnreachable, keeping the flag tied to the
    /// unreachable message and a real store error.
    /// </summary>
    private LockAcquisitionException(
        string message,
        string lockKey,
        TimeSpan timeout,
        Exception innerException)
        : base(message, innerException)
    {
        LockKey = lockKey;
        Timeout = timeout;
        // The only place the flag becomes true; the public constructors never set it.
        StoreUnreachable = true;
    }

    /// <summary>
    /// True when the failure was that the lock store could not be reached at all,
    /// rather than that the lock was genuinely held by someone else.
    /// </summary>
    public bool StoreUnreachable { get; }

    /// <summary>
    /// Builds a timeout caused by store unreachability, carrying the real store
    /// error so operators can see the actual cause.
    /// </summary>
    public static LockAcquisitionException Unreachable(
        string lockKey,
        TimeSpan timeout,
        Exception innerException) =>
        new LockAcquisitionException(
            $"Could not reach the lock store while acquiring '{lockKey}'; gave up after " +
            $"{timeout.TotalSeconds:F1} seconds. The lock was NOT held by anyone — the store " +
            $"is unreachable. Check the lock store's connection string, which is configured " +
            $"separately from the general one.",
            lockKey,
            timeout,
            innerException);
}
