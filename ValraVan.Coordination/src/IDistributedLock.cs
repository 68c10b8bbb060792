namespace ValraVan.Coordination;

/// <summary>
/// Represents a distributed lock that can be used to coordinate access to a shared resource across multiple processes or machines.
/// </summary>
public interface IDistributedLock : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Gets the lock key that uniquely identifies the resource being locked.
    /// </summary>
    string LockKey { get; }

    /// <summary>
    /// Gets the unique identifier for this specific lock instance.
    /// Used for lock ownership verification when releasing or extending the lock.
    /// </summary>
    string LockId { get; }

    /// <summary>
    /// Gets the timestamp when the lock was acquired.
    /// </summary>
    DateTimeOffset AcquiredAt { get; }

    /// <summary>
    /// Gets the timestamp when the lock will expire if not extended.
    /// </summary>
    DateTimeOffset ExpiresAt { get; }

    /// <summary>
    /// Gets a value indicating whether this lock instance is currently valid.
    /// A lock becomes invalid after it is released, expires, or the underlying resource is disposed.
    /// </summary>
    bool IsAcquired { get; }

    /// <summary>
    /// Extends the duration of the lock by the specified amount.
    /// </summary>
    /// <param name="extension">The amount of time to extend the lock by.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>True if the lock was successfully extended; false if the lock could not be extended (e.g., already expired or released).</returns>
    Task<bool> ExtendAsync(TimeSpan extension, CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases the lock, making it available for other processes to acquire.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task ReleaseAsync(CancellationToken cancellationToken = default);
}
