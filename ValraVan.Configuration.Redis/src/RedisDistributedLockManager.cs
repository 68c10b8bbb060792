using ValraVan.Coordination;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Configuration.Redis
{
    /// <summary>
    /// Hands out timed exclusive locks in one Redis database. A lock is a key holding a per-attempt
    /// owner id; only the holder of that id can release or extend it, and the key's own expiry
    /// frees it if the holder vanishes.
    /// </summary>
    public class RedisDistributedLockManager : IDistributedLockManager, IDisposable
    {
        private readonly IConnectionMultiplexer _redis;
        private readonly RedisLockOptions _options;
        private readonly bool _ownsConnection;

        private readonly ILogger<RedisDistributedLockManager>? _logger;
        private bool _disposed;

        /// <summary>
        /// SET with NX and PX in one call creates the key and its expiry together, so a lock can
        /// never exist without a timeout.
        /// </summary>
        private const string AcquireLockScript = "\r\n        if redis.call('SET', KEYS[1], ARGV[1], 'NX', 'PX', ARGV[2]) then\r\n            return 1\r\n        else\r\n            return 0\r\n        end";

        /// <summary>
        /// Compare-and-delete runs as one script so a holder whose lock already expired and was
        /// taken by another process cannot delete the new owner's key.
        /// </summary>
        private const string ReleaseLockScript = "\r\n        if redis.call('GET', KEYS[1]) == ARGV[1] then\r\n            return redis.call('DEL', KEYS[1])\r\n        else\r\n            return 0\r\n        end";

        /// <summary>
        /// Same ownership check as release: only the current owner id may push the expiry out.
        /// </summary>
        private const string ExtendLockScript = "\r\n        if redis.call('GET', KEYS[1]) == ARGV[1] then\r\n            return redis.call('PEXPIRE', KEYS[1], ARGV[2])\r\n        else\r\n            return 0\r\n        end";

        public RedisDistributedLockManager(RedisLockOptions options, ILogger<RedisDistributedLockManager>? logger = null)
        {
            _logger = logger;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _options.Validate();

            var configOptions = ConfigurationOptions.Parse(_options.ConnectionString);
            // Lets construction succeed while the store is down, so an outage shows up as
            // Unreachable on each acquire instead of failing startup.
            configOptions.AbortOnConnectFail = false;
            configOptions.ConnectRetry = _options.ConnectRetry;
            configOptions.ConnectTimeout = (int)_options.ConnectTimeout.TotalMilliseconds;
            configOptions.SyncTimeout = (int)_options.SyncTimeout.TotalMilliseconds;

            _redis = ConnectionMultiplexer.Connect(configOptions);
            // This instance created the multiplexer, so Dispose closes it; the injected-connection
            // constructor leaves it open.
            _ownsConnection = true;
        }

        public RedisDistributedLockManager(
            IConnectionMultiplexer redis,
            RedisLockOptions options,
            ILogger<RedisDistributedLockManager>? logger = null)
        {
            _logger = logger;
            _redis = redis ?? throw new ArgumentNullException(nameof(redis));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _options.Validate();
            _ownsConnection = false;
        }

        public async Task<IDistributedLock> AcquireAsync(
            string lockKey,
            TimeSpan timeout,
            TimeSpan expiry,
            CancellationToken cancellationToken = default)
            => (await AcquireCoreAsync(lockKey, timeout, expiry, cancellationToken).ConfigureAwait(false)).Lock;

        /// <summary>
        /// Retries until the deadline and reports the lock together with the last connection error,
        /// which is returned only if no attempt ever reached the store.
        /// </summary>
        private async Task<(IDistributedLock? Lock, Exception? Unreachable)> AcquireCoreAsync(
            string lockKey,
            TimeSpan timeout,
            TimeSpan expiry,
            CancellationToken cancellationToken)
        {
            // One id for all retries of this call; it is the owner token the release and extend
            // scripts compare against.
            var lockId = GenerateLockId();
            var redisKey = BuildKey(lockKey);
            // Fractional milliseconds are truncated, so 1.9 ms becomes 1 ms.
            var expiryMs = (long)expiry.TotalMilliseconds;
            var deadline = DateTimeOffset.UtcNow.Add(timeout);
            var database = _redis.GetDatabase(_options.Database);

            Exception? lastConnectionError = null;
            var sawLiveStore = false;

            // A zero or negative timeout makes no attempt at all and returns a plain "not
            // acquired" with no error.
            while (DateTimeOffset.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var (outcome, error) = await TryAcquireLockAsync(database, redisKey, lockId, expiryMs).ConfigureAwait(false);

                if (outcome == AcquireOutcome.Taken)
                {
                    return (new RedisDistributedLock(
                        this, database, lockKey, redisKey, lockId,
                        DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.Add(expiry)), null);
                }

                if (outcome == AcquireOutcome.Unreachable)
                {
                    lastConnectionError = error;
                }
                else
                {
                    // One answer from a live store is enough to treat the whole failure as
                    // contention, even if later attempts lost the connection.
                    sawLiveStore = true;
                }

                // Backoff with jitter, truncated so we never sleep past the deadline.
                var jittered = _options.RetryDelayMs * (1 + Random.Shared.NextDouble());
                // With RetryDelayMs 50 the wait is 50 to 100 ms; with 30 ms left before the
                // deadline it is cut to 30.
                var delayMs = Math.Min(jittered, (deadline - DateTimeOffset.UtcNow).TotalMilliseconds);
                if (delayMs > 0)
                {
                    // Cancellation during the wait throws here rather than returning a null lock.
                    await Task.Delay(TimeSpan.FromMilliseconds(delayMs), cancellationToken).ConfigureAwait(false);
                }
            }

            // Distinguish an unreachable lock store from a lock that was held.
            // Swallowing an ambiguous failure would cost the very thing this layer buys — observability.
            var unreachable = sawLiveStore ? null : lastConnectionError;
            if (unreachable != null)
            {
                _logger?.LogError(unreachable,
                    "Distributed lock '{LockKey}' could not be taken because the lock store at {Endpoint} is UNREACHABLE — not because the lock was held. " +
                    "Every lock in this process fails this way until it is reachable. Note the lock store's connection string is configured separately from the general Redis one.",
                    lockKey, EndpointOf(_options.ConnectionString));
            }

            return (null, unreachable);
        }

        /// <summary>
        /// A hostname, with the password redacted — the connection string itself is credentials and must not be
        /// logged.
        /// </summary>
        private static string EndpointOf(string? connectionString)
            => (connectionString ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(part => !part.Contains('=', StringComparison.Ordinal)) ?? "(none)";

        /// <summary>
        /// Single attempt with no retry; returns null both when the lock is held and when the store
        /// is unreachable, the latter only being logged.
        /// </summary>
        public async Task<IDistributedLock?> TryAcquireAsync(
            string lockKey,
            TimeSpan expiry,
            CancellationToken cancellationToken = default)
        {
            var lockId = GenerateLockId();
            var redisKey = BuildKey(lockKey);
            var expiryMs = (long)expiry.TotalMilliseconds;
            var database = _redis.GetDatabase(_options.Database);

            var (outcome, error) = await TryAcquireLockAsync(database, redisKey, lockId, expiryMs).ConfigureAwait(false);

            if (outcome == AcquireOutcome.Unreachable)
            {
                _logger?.LogError(error,
                    "Distributed lock '{LockKey}' was not taken because the lock store at {Endpoint} is UNREACHABLE — not because the lock was held.",
                    lockKey, EndpointOf(_options.ConnectionString));
            }

            return outcome == AcquireOutcome.Taken
                ? new RedisDistributedLock(this, database, lockKey, redisKey, lockId, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.Add(expiry))
                : null;
        }

        /// <inheritdoc />
        public async Task<bool> IsLockedAsync(string lockKey, CancellationToken cancellationToken = default)
        {
            var database = _redis.GetDatabase(_options.Database);
            var redisKey = BuildKey(lockKey);

            try
            {
                return await database.KeyExistsAsync(redisKey).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is RedisConnectionException or RedisTimeoutException)
            {
                // A store we can no longer observe cannot prove the lock is free. Report the answer the
                // caller can act on — "held" — rather than lying with "not held": the caller that wants the truth
                // calls AcquireAsync, which surfaces the outage instead of hiding it.
                _logger?.LogError(ex, "Could not determine whether '{LockKey}' is held — the lock store at {Endpoint} is unreachable. Reporting it as HELD, because the alternative invites an unguarded write.",
                    lockKey, EndpointOf(_options.ConnectionString));
                // Fails closed: a timeout or lost connection reports the key as held.
                return true;
            }
        }

        public async Task<T> ExecuteWithLockAsync<T>(
            string lockKey,
            Func<CancellationToken, Task<T>> action,
            TimeSpan timeout,
            TimeSpan expiry,
            CancellationToken cancellationToken = default)
        {
            var (distributedLock, unreachable) = await AcquireCoreAsync(lockKey, timeout, expiry, cancellationToken).ConfigureAwait(false);

            if (distributedLock == null)
            {
                throw Unacquired(lockKey, timeout, unreachable);
            }

            await using (distributedLock)
            {
                return await action(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task ExecuteWithLockAsync(
            string lockKey,
            Func<CancellationToken, Task> action,
            TimeSpan timeout,
            TimeSpan expiry,
            CancellationToken cancellationToken = default)
        {
            var (distributedLock, unreachable) = await AcquireCoreAsync(lockKey, timeout, expiry, cancellationToken).ConfigureAwait(false);

            if (distributedLock == null)
            {
                throw Unacquired(lockKey, timeout, unreachable);
            }

            await using (distributedLock)
            {
                await action(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// If the store could not be reached, saying "lock acquisition timed out" would send an operator hunting
        /// for contention — and every caller in the process would hit the identical wall.
        /// </summary>
        private static LockAcquisitionException Unacquired(string lockKey, TimeSpan timeout, Exception? unreachable)
            => unreachable != null
                ? LockAcquisitionException.Unreachable(lockKey, timeout, unreachable)
                : new LockAcquisitionException(lockKey, timeout);

        /// <summary>
        /// Result of one acquire attempt, keeping contention apart from an outage.
        /// </summary>
        private enum AcquireOutcome
        {
            /// <summary>This process now owns the lock.</summary>
            Taken,

            /// <summary>
            /// Another process holds it. Retrying is correct: the holder's expiry bounds the wait, and when it
            /// elapses the lock is genuinely free.
            /// </summary>
            Held,

            /// <summary>
            /// The lock store could not be reached at all. This is NOT "held" and must never be reported as if it
            /// were — retrying cannot make a store come back, so the caller gets the underlying error with its hostname
            /// and is told it is a connectivity problem, not a contention problem.
            ///
            /// The two deployment mistakes that produce it are both silent: the lock store's connection string is
            /// configured separately from the general Redis one, and either can be left unset while the other works.
            /// Say so.
            /// </summary>
            Unreachable
        }

        /// <summary>
        /// Single attempt to take the lock. The "did it work" question and the "why did it not" answer come back
        /// together, because a caller that asked them separately could find the store reachable in between and
        /// lose the distinction.
        /// </summary>
        private static async Task<(AcquireOutcome Outcome, Exception? ConnectionError)> TryAcquireLockAsync(
            IDatabase db,
            string key,
            string lockId,
            long expiryMs)
        {
            try
            {
                // The script returns 1 or 0, so the cast to long always succeeds on a live store.
                var result = (long)await db.ScriptEvaluateAsync(
                    AcquireLockScript,
                    new RedisKey[] { key },
                    new RedisValue[] { lockId, expiryMs }).ConfigureAwait(false);

                return (result == 1 ? AcquireOutcome.Taken : AcquireOutcome.Held, null);
            }
            catch (Exception ex) when (ex is RedisConnectionException or RedisTimeoutException)
            {
                // Only connection and timeout errors mean unreachable; any other exception
                // propagates to the caller.
                return (AcquireOutcome.Unreachable, ex);
            }
        }

        internal static async Task<bool> ReleaseLockAsync(IDatabase db, string key, string lockId)
        {
            try
            {
                var result = (long)await db.ScriptEvaluateAsync(
                    ReleaseLockScript,
                    new RedisKey[] { key },
                    new RedisValue[] { lockId }).ConfigureAwait(false);

                // DEL returns the number of keys removed, so 1 means this owner's key was deleted;
                // 0 means it had expired or belonged to someone else.
                return result == 1;
            }
            catch (Exception ex) when (ex is RedisConnectionException or RedisTimeoutException)
            {
                // Release is best-effort — the expiry already frees the lock.

                return false;
            }
        }

        internal static async Task<bool> ExtendLockAsync(IDatabase db, string key, string lockId, long extensionMs)
        {
            try
            {
                var result = (long)await db.ScriptEvaluateAsync(
                    ExtendLockScript,
                    new RedisKey[] { key },
                    new RedisValue[] { lockId, extensionMs }).ConfigureAwait(false);

                // PEXPIRE returns 1 only when the key still existed with this owner id.
                return result == 1;
            }
            catch (Exception ex) when (ex is RedisConnectionException or RedisTimeoutException)
            {
                // Answer "not extended" rather than throwing, so the "is this ours any longer" question stays
                // answerable during an outage.

                return false;
            }
        }

        private string BuildKey(string lockKey)
        {
            // Without a prefix the key is "lock:orders"; with prefix "ValraVan" it is
            // "ValraVan:lock:orders".
            if (string.IsNullOrEmpty(_options.KeyPrefix))
                return $"lock:{lockKey}";
            return $"{_options.KeyPrefix}:lock:{lockKey}";
        }

        private static string GenerateLockId()
        {
            // Machine, process and a fresh GUID make the id unique per acquire, so two acquires in
            // one process never share ownership.
            return $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                if (_ownsConnection)
                {
                    _redis.Dispose();
                }
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Handle to one held lock. ExpiresAt is the local clock's estimate; the store's key expiry
        /// is what actually frees the lock.
        /// </summary>
        private sealed class RedisDistributedLock : IDistributedLock
        {
            private readonly RedisDistributedLockManager _manager;
            private readonly IDatabase _db;
            private readonly string _redisKey;
            private bool _released;

            public string LockKey { get; }
            public string LockId { get; }
            public DateTimeOffset AcquiredAt { get; }
            public DateTimeOffset ExpiresAt { get; private set; }
            /// <summary>
            /// Turns false locally once the estimated expiry passes, without asking the store.
            /// </summary>
            public bool IsAcquired => !_released && DateTimeOffset.UtcNow < ExpiresAt;

            internal RedisDistributedLock(
                RedisDistributedLockManager manager,
                IDatabase db,
                string lockKey,
                string redisKey,
                string lockId,
                DateTimeOffset acquiredAt,
                DateTimeOffset expiresAt)
            {
                _manager = manager;
                _db = db;
                LockKey = lockKey;
                _redisKey = redisKey;
                LockId = lockId;
                AcquiredAt = acquiredAt;
                ExpiresAt = expiresAt;
            }

            public async Task<bool> ExtendAsync(TimeSpan extension, CancellationToken cancellationToken = default)
            {
                if (_released)
                    return false;

                var extensionMs = (long)extension.TotalMilliseconds;
                var success = await ExtendLockAsync(_db, _redisKey, LockId, extensionMs).ConfigureAwait(false);

                if (success)
                {
                    // The new expiry counts from now, not from the previous ExpiresAt: extending
                    // by 30 s sets it 30 s from this call.
                    ExpiresAt = DateTimeOffset.UtcNow.Add(extension);
                }

                return success;
            }

            public async Task ReleaseAsync(CancellationToken cancellationToken = default)
            {
                if (_released)
                    return;

                // Marked released even if the store could not be reached; the key then lives until
                // its expiry.
                await ReleaseLockAsync(_db, _redisKey, LockId).ConfigureAwait(false);
                _released = true;
            }

            public async ValueTask DisposeAsync()
            {
                await ReleaseAsync().ConfigureAwait(false);
            }

            public void Dispose()
            {
                if (!_released)
                {
                    // Fire-and-forget: Dispose returns before the release reaches the store, and
                    // later calls do nothing because the flag is set at once.
                    _ = ReleaseAsync();
                    _released = true;
                }
            }
        }
    }
}
