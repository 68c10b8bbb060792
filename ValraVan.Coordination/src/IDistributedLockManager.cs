namespace ValraVan.Coordination;

/// <summary>
/// Defines operations for acquiring and managing distributed locks across multiple processes or machines.
/// Provides methods for attempting to acquire locks with timeout, checking lock status, and executing actions with lock protection.
/// </summary>
public interface IDistributedLockManager
{
    /// <summary>
    /// Attempts to acquire a distributed lock with the specified key, waiting up to the specified timeout.
    /// </summary>
    /// <param name="lockKey">The unique key identifying the lock resource.</param>
    /// <param name="timeout">The maximum time to wait for lock acquisition.</param>
    /// <param name="expiry">The time-to-live duration for the acquired lock.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>An <see cref="IDistributedLock"/> instance if the lock is successfully acquired.</returns>
    /// <exception cref="Coordination.LockAcquisitionException">Thrown when the lock cannot be acquired within the timeout period.</exception>
    Task<IDistributedLock> AcquireAsync(string lockKey, TimeSpan timeout, TimeSpan expiry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attempts to acquire a distributed lock immediately without waiting.
    /// </summary>
    /// <param name="lockKey">The unique key identifying the lock resource.</param>
    /// <param name="expiry">The time-to-live duration for the acquired lock.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>An <see cref="IDistributedLock"/> instance if the lock is successfully acquired; otherwise, throws <see cref="Coordination.LockAcquisitionException"/>.</returns>
    /// <exception cref="Coordination.LockAcquisitionException">Thrown when the lock is already held by another process.</exception>
    Task<IDistributedLock> TryAcquireAsync(string lockKey, TimeSpan expiry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines whether a lock with the specified key is currently held by another process or machine.
    /// </summary>
    /// <param name="lockKey">The unique key identifying the lock resource to check.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>True if the lock is currently held; otherwise, false.</returns>
    Task<bool> IsLockedAsync(string lockKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified action while holding a distributed lock with the specified key.
    /// Acquires the lock, executes the action, and releases the lock regardless of whether the action succeeds or fails.
    /// </summary>
    /// <typeparam name="T">The type of value returned by the action.</typeparam>
    /// <param name="lockKey">The unique key identifying the lock resource.</param>
    /// <param name="action">The action to execute while holding the lock. The cancellation token parameter passed to the action reflects the outer cancellation token provided to this method.</param>
    /// <param name="timeout">The maximum time to wait for lock acquisition.</param>
    /// <param name="expiry">The time-to-live duration for the acquired lock.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The value returned by the action.</returns>
    /// <exception cref="Coordination.LockAcquisitionException">Thrown when the lock cannot be acquired within the timeout period.</exception>
    Task<T> ExecuteWithLockAsync<T>(string lockKey, Func<CancellationToken, Task<T>> action, TimeSpan timeout, TimeSpan expiry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified action while holding a distributed lock with the specified key.
    /// Acquires the lock, executes the action, and releases the lock regardless of whether the action succeeds or fails.
    /// </summary>
    /// <param name="lockKey">The unique key identifying the lock resource.</param>
    /// <param name="action">The action to execute while holding the lock. The cancellation token parameter passed to the action reflects the outer cancellation token provided to this method.</param>
    /// <param name="timeout">The maximum time to wait for lock acquisition.</param>
    /// <param name="expiry">The time-to-live duration for the acquired lock.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="Coordination.LockAcquisitionException">Thrown when the lock cannot be acquired within the timeout period.</exception>
    Task ExecuteWithLockAsync(string lockKey, Func<CancellationToken, Task> action, TimeSpan timeout, TimeSpan expiry, CancellationToken cancellationToken = default);
}
