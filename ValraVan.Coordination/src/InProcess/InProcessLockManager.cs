/*
 * Keeps one expiring entry per lock key in a dictionary guarded by locking on that dictionary, and
 * hands out a Held handle whose id must still match the stored entry before an extend or release
 * can touch it. Blocking acquisition retries TryTake until the timeout passes, then throws. The
 * ExecuteWithLock helpers wrap an action between acquire and an await-using release. Expired
 * entries stay in the dictionary and are overwritten by the next taker.
 */
namespace ValraVan.Coordination.InProcess;

/// <summary>
/// Locks held in this process's memory: the single-process (standalone) lock driver. A lock is
/// free again once released or once its expiry has passed.
/// </summary>
public sealed class InProcessLockManager(TimeProvider? timeProvider = null) : IDistributedLockManager
{
    /// <summary>
    /// Polling interval between attempts while another holder has the key.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Maps each key to its current holder's id and expiry; an entry whose expiry has passed counts
    /// as free.
    /// </summary>
    private readonly Dictionary<string, (string LockId, DateTimeOffset ExpiresAt)> _held = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public async Task<IDistributedLock> AcquireAsync(string lockKey, TimeSpan timeout, TimeSpan expiry, CancellationToken cancellationToken = default)
        => await AcquireCoreAsync(lockKey, timeout, expiry, cancellationToken).ConfigureAwait(false)
           ?? throw new LockAcquisitionException(lockKey, timeout);

    /// <inheritdoc />
    public Task<IDistributedLock> TryAcquireAsync(string lockKey, TimeSpan expiry, CancellationToken cancellationToken = default)
        => Task.FromResult<IDistributedLock>(TryTake(lockKey, expiry)!);

    /// <inheritdoc />
    public Task<bool> IsLockedAsync(string lockKey, CancellationToken cancellationToken = default)
    {
        lock (_held)
            return Task.FromResult(_held.TryGetValue(lockKey, out var h) && h.ExpiresAt > _time.GetUtcNow());
    }

    /// <inheritdoc />
    public async Task<T> ExecuteWithLockAsync<T>(string lockKey, Func<CancellationToken, Task<T>> action, TimeSpan timeout, TimeSpan expiry, CancellationToken cancellationToken = default)
    {
        // The await using releases the lock when the action finishes or throws; release checks the
        // id, so a lock that expired and was taken by someone else is left alone.
        await using var held = await AcquireAsync(lockKey, timeout, expiry, cancellationToken).ConfigureAwait(false);
        return await action(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ExecuteWithLockAsync(string lockKey, Func<CancellationToken, Task> action, TimeSpan timeout, TimeSpan expiry, CancellationToken cancellationToken = default)
    {
        await using var held = await AcquireAsync(lockKey, timeout, expiry, cancellationToken).ConfigureAwait(false);
        await action(cancellationToken).ConfigureAwait(false);
    }

    private async Task<IDistributedLock?> AcquireCoreAsync(string lockKey, TimeSpan timeout, TimeSpan expiry, CancellationToken ct)
    {
        // Retries every 50 ms, with the last wait cut to the time left: a 120 ms timeout tries at
        // about 0, 50, 100 and 120 ms, then returns null. A zero timeout tries once.
        var deadline = _time.GetUtcNow() + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (TryTake(lockKey, expiry) is { } taken) return taken;
            var left = deadline - _time.GetUtcNow();
            if (left <= TimeSpan.Zero) return null;
            await Task.Delay(left < RetryDelay ? left : RetryDelay, ct).ConfigureAwait(false);
        }
    }

    private Held? TryTake(string lockKey, TimeSpan expiry)
    {
        var now = _time.GetUtcNow();
        lock (_held)
        {
            // A key counts as taken only while its entry is unexpired; an expired entry is
            // overwritten below with a fresh id, which cuts off the old holder's handle.
            if (_held.TryGetValue(lockKey, out var h) && h.ExpiresAt > now) return null;
            var id = Guid.NewGuid().ToString("N");
            _held[lockKey] = (id, now + expiry);
            return new Held(this, lockKey, id, now, now + expiry);
        }
    }

    private bool Extend(Held held, TimeSpan extension)
    {
        lock (_held)
        {
            // Extends from now, not from the old expiry. It works only while this handle's id is
            // still the stored one, even if its expiry has passed and no one took the key.
            if (!_held.TryGetValue(held.LockKey, out var h) || h.LockId != held.LockId) return false;
            var expires = _time.GetUtcNow() + extension;
            _held[held.LockKey] = (h.LockId, expires);
            held.ExpiresAt = expires;
            return true;
        }
    }

    private void Release(Held held)
    {
        lock (_held)
        {
            // Removes only this handle's own entry, never one a later holder wrote.
            if (_held.TryGetValue(held.LockKey, out var h) && h.LockId == held.LockId)
                _held.Remove(held.LockKey);
        }
    }

    private sealed class Held(InProcessLockManager owner, string lockKey, string lockId, DateTimeOffset acquiredAt, DateTimeOffset expiresAt)
        : IDistributedLock
    {
        private bool _released;

        public string LockKey => lockKey;
        public string LockId => lockId;
        public DateTimeOffset AcquiredAt => acquiredAt;
        public DateTimeOffset ExpiresAt { get; set; } = expiresAt;
        /// <summary>
        /// Becomes false once released or past expiry, without consulting the dictionary.
        /// </summary>
        public bool IsAcquired => !_released && ExpiresAt > owner._time.GetUtcNow();

        public Task<bool> ExtendAsync(TimeSpan extension, CancellationToken cancellationToken = default)
            => Task.FromResult(!_released && owner.Extend(this, extension));

        public Task ReleaseAsync(CancellationToken cancellationToken = default)
        {
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // A repeat dispose, or a release after dispose, does nothing.
            if (_released) return;
            _released = true;
            owner.Release(this);
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
