using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using ValraVan.Coordination;

namespace ValraVan.Configuration.Redis;

/// <summary>
///     Redis-based implementation of <see cref="IRateLimiter" />.
///     Uses sorted sets with Lua scripts for atomic sliding window rate limiting.
/// </summary>
/// <remarks>
///     <para>
///         The rate limiter uses a sliding window algorithm implemented in Redis:
///     </para>
///     <list type="bullet">
///         <item>Each request is recorded with its timestamp in a sorted set</item>
///         <item>Expired entries (outside the window) are removed on each check</item>
///         <item>The current count determines if the request is allowed</item>
///         <item>All operations are atomic via Lua scripts</item>
///     </list>
/// </remarks>
public class RedisRateLimiter : IRateLimiter, IDisposable
{
    // Lua script for sliding window rate limiting
    // Returns: [allowed (0/1), currentCount, remaining, resetAt (unix ms)]
    private const string SlidingWindowScript = @"
        local key = KEYS[1]
        local now = tonumber(ARGV[1])
        local window_ms = tonumber(ARGV[2])
        local limit = tonumber(ARGV[3])
        local cost = tonumber(ARGV[4])

        -- Remove expired entries
        redis.call('ZREMRANGEBYSCORE', key, 0, now - window_ms)

        -- Get current count
        local current = redis.call('ZCARD', key)

        -- Check if allowed
        if current + cost <= limit then
            -- Add entries for the cost
            for i = 1, cost do
                redis.call('ZADD', key, now, now .. ':' .. i .. ':' .. math.random())
            end
            -- Set expiry
            redis.call('PEXPIRE', key, window_ms)

            local new_count = current + cost
            local remaining = limit - new_count
            local reset_at = now + window_ms
            return {1, new_count, remaining, reset_at}
        else
            -- Calculate when the oldest entry expires
            local oldest = redis.call('ZRANGE', key, 0, 0, 'WITHSCORES')
            local reset_at = now + window_ms
            if #oldest >= 2 then
                reset_at = tonumber(oldest[2]) + window_ms
            end
            return {0, current, 0, reset_at}
        end";

    // Lua script to check without consuming (for GetStatus)
    private const string CheckScript = @"
        local key = KEYS[1]
        local now = tonumber(ARGV[1])
        local window_ms = tonumber(ARGV[2])
        local limit = tonumber(ARGV[3])

        -- Remove expired entries
        redis.call('ZREMRANGEBYSCORE', key, 0, now - window_ms)

        -- Get current count
        local current = redis.call('ZCARD', key)
        local remaining = limit - current

        -- Calculate reset time
        local oldest = redis.call('ZRANGE', key, 0, 0, 'WITHSCORES')
        local reset_at = now + window_ms
        if #oldest >= 2 then
            reset_at = tonumber(oldest[2]) + window_ms
        end

        if remaining > 0 then
            return {1, current, remaining, reset_at}
        else
            return {0, current, 0, reset_at}
        end";

    /// <summary>
    /// Either created by this instance or shared from the container; _ownsConnection decides
    /// whether Dispose closes it.
    /// </summary>
    private readonly IConnectionMultiplexer _redis;
    private readonly RedisRateLimitOptions _options;
    private readonly bool _ownsConnection;
    private readonly ILogger<RedisRateLimiter>? _logger;

    private bool _disposed;

    // Fail-open visibility: an unreachable store allows every request through, which is the right
    // behaviour for availability but is silent. These expose that it happened instead.
    private long _failOpenCount;
    /// <summary>
    /// Holds UtcTicks of the last logged fail-open, written and read only through Interlocked so
    /// concurrent requests agree on one report per minute.
    /// </summary>
    private long _lastFailOpenReportTicks; // throttles the error log; 0 = never reported

    /// <summary>
    ///     Creates a new Redis rate limiter with the specified options.
    /// </summary>
    /// <param name="options">Redis connection options.</param>
    /// <param name="logger">Optional logger.</param>
    public RedisRateLimiter(RedisRateLimitOptions options, ILogger<RedisRateLimiter>? logger = null)
    {
        _logger = logger;
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _options.Validate();

        // AbortOnConnectFail is turned off so an unreachable store does not throw from the
        // constructor; later calls then fail with connection errors and go through FailOpen.
        var config = ConfigurationOptions.Parse(_options.ConnectionString);
        config.AbortOnConnectFail = false;
        config.ConnectRetry = _options.ConnectRetry;
        // Timeouts are truncated to whole milliseconds, so a value over about 24.8 days overflows
        // int.
        config.ConnectTimeout = (int)_options.ConnectTimeout.TotalMilliseconds;
        config.SyncTimeout = (int)_options.SyncTimeout.TotalMilliseconds;

        _redis = ConnectionMultiplexer.Connect(config);
        _ownsConnection = true;
    }

    /// <summary>
    ///     Creates a new Redis rate limiter with an existing connection.
    /// </summary>
    /// <param name="redis">Existing Redis connection.</param>
    /// <param name="options">Rate limit options.</param>
    /// <param name="logger">Optional logger.</param>
    public RedisRateLimiter(IConnectionMultiplexer redis, RedisRateLimitOptions options, ILogger<RedisRateLimiter>? logger = null)
    {
        _logger = logger;
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Validation runs on the shared-connection path as well, even though the connection string
        // is then used only for log messages.
        _options.Validate();
        _ownsConnection = false;
    }

    /// <inheritdoc />
    public async Task<RateLimitResult> CheckAsync(
        string key,
        int limit,
        TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        // The timestamp is this server's clock, so servers whose clocks disagree shift each
        // other's window edges by the skew.
        var db = _redis.GetDatabase(_options.Database);
        var redisKey = BuildKey(key);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Fractions of a millisecond are dropped; a window under 1 ms becomes 0.
        var windowMs = (long)window.TotalMilliseconds;

        try
        {
            var result = (RedisResult[])await db.ScriptEvaluateAsync(
                CheckScript,
                [redisKey],
                [now, windowMs, limit]).ConfigureAwait(false);

            // The result shape is fixed by CheckScript: allowed flag, count, remaining, reset time
            // in unix ms.
            var allowed = (int)result[0] == 1;
            var currentCount = (int)result[1];
            var remaining = (int)result[2];
            var resetAt = DateTimeOffset.FromUnixTimeMilliseconds((long)result[3]);

            if (allowed)
            {
                return RateLimitResult.Allowed(remaining, limit, resetAt, currentCount);
            }

            // The reset time can already be past by the time the reply arrives, hence the clamp to
            // zero.
            var retryAfter = resetAt - DateTimeOffset.UtcNow;
            if (retryAfter < TimeSpan.Zero)
            {
                retryAfter = TimeSpan.Zero;
            }

            return RateLimitResult.Denied(limit, resetAt, retryAfter, currentCount);
        }
        catch (Exception ex) when (ex is RedisConnectionException or RedisTimeoutException)
        {
            // On connection failure, fail open - allow the request
            // This prevents cascade failures if Redis is temporarily unavailable
            FailOpen(ex);
            // Reports the full limit as remaining because nothing could be read; the cancellation
            // token is never passed to the store call.
            return RateLimitResult.Allowed(limit, limit, DateTimeOffset.UtcNow.Add(window), 0);
        }
    }

    /// <inheritdoc />
    public async Task<RateLimitResult> ConsumeAsync(
        string key,
        int limit,
        TimeSpan window,
        int cost = 1,
        CancellationToken cancellationToken = default)
    {
        var db = _redis.GetDatabase(_options.Database);
        var redisKey = BuildKey(key);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Same millisecond truncation as in CheckAsync; both must agree or a check and a consume
        // on one key would see different windows.
        var windowMs = (long)window.TotalMilliseconds;

        try
        {
            // The script trims, counts and adds in one atomic step, so two concurrent consumers
            // cannot both take the last slot.
            var result = (RedisResult[])await db.ScriptEvaluateAsync(
                SlidingWindowScript,
                [redisKey],
                [now, windowMs, limit, cost]).ConfigureAwait(false);

            var allowed = (int)result[0] == 1;
            var currentCount = (int)result[1];
            var remaining = (int)result[2];
            var resetAt = DateTimeOffset.FromUnixTimeMilliseconds((long)result[3]);

            if (allowed)
            {
                return RateLimitResult.Allowed(remaining, limit, resetAt, currentCount);
            }

            var retryAfter = resetAt - DateTimeOffset.UtcNow;
            if (retryAfter < TimeSpan.Zero)
            {
                retryAfter = TimeSpan.Zero;
            }

            return RateLimitResult.Denied(limit, resetAt, retryAfter, currentCount);
        }
        catch (Exception ex) when (ex is RedisConnectionException or RedisTimeoutException)
        {
            // On connection failure, fail open - allow the request
            FailOpen(ex);
            // Example: limit 10, cost 3 gives remaining 7 and count 3, as if the request had been
            // counted against an empty window.
            return RateLimitResult.Allowed(limit - cost, limit, DateTimeOffset.UtcNow.Add(window), cost);
        }
    }

    private void FailOpen(Exception error)
    {
        // Counted before the log decision so the total stays exact even when logging is skipped.
        var count = Interlocked.Increment(ref _failOpenCount);
        var now = DateTimeOffset.UtcNow.UtcTicks;

        // First occurrence always logs; after that, at most once a minute, so a dead store does not
        // produce one log entry per request. The count above is still exact, whatever gets logged.
        if (count == 1)
        {
            Interlocked.Exchange(ref _lastFailOpenReportTicks, now);
        }
        else
        {
            var last = Interlocked.Read(ref _lastFailOpenReportTicks);
            if (now - last < TimeSpan.FromMinutes(1).Ticks)
            {
                return;
            }

            // Only the thread that swaps in its own timestamp logs; losers return without logging
            // for this minute.
            if (Interlocked.CompareExchange(ref _lastFailOpenReportTicks, now, last) != last)
            {
                return; // another thread won this window
            }
        }

        _logger?.LogError(
            error,
            "Rate limiting is FAILING OPEN: the store at {Endpoint} is unreachable, " +
            "so {Count} request(s) have been allowed without being counted. " +
            "Rate limits are not in effect. Note the limiter's connection string is " +
            "configured separately from the general Redis one.",
            RedisEndpointOf(_options.ConnectionString),
            count);
    }

    /// <summary>
    ///     Best-effort extraction of the host part of a connection string, for logging only.
    ///     A malformed string just yields something less pretty; it never throws.
    /// </summary>
    private static string RedisEndpointOf(string connectionString)
    {
        // The host is taken as the first comma-separated part without '=', so
        // "host:6379,password=x" yields "host:6379" and only keyless parts are ever logged.
        var firstHost = (connectionString ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(part => !part.Contains('=', StringComparison.Ordinal));

        return firstHost ?? "(none)";
    }

    /// <summary>
    ///     Number of requests allowed without being counted because the store was unreachable.
    ///     Zero on a healthy system. Useful for a metrics endpoint or health check.
    /// </summary>
    public long FailOpenCount => Interlocked.Read(ref _failOpenCount);

    /// <inheritdoc />
    public async Task<RateLimitStatus> GetStatusAsync(
        string key,
        int limit,
        TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        // GetStatus uses CheckAsync since it doesn't consume
        var result = await CheckAsync(key, limit, window, cancellationToken).ConfigureAwait(false);

        return new RateLimitStatus
        {
            Remaining = result.Remaining,
            Limit = result.Limit,
            ResetAt = result.ResetAt,
            CurrentCount = result.CurrentCount
        };
    }

    /// <inheritdoc />
    public async Task ResetAsync(string key, CancellationToken cancellationToken = default)
    {
        var db = _redis.GetDatabase(_options.Database);
        var redisKey = BuildKey(key);
        await db.KeyDeleteAsync(redisKey).ConfigureAwait(false);
    }

    private string BuildKey(string key)
    {
        // An empty prefix drops the leading separator: "ratelimit:k" rather than ":ratelimit:k".
        return string.IsNullOrEmpty(_options.KeyPrefix)
            ? $"ratelimit:{key}"
            : $"{_options.KeyPrefix}:ratelimit:{key}";
    }

    /// <summary>
    ///     Disposes the Redis connection if owned.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // A shared connection is left open for its owner to dispose.
        if (_ownsConnection)
        {
            _redis.Dispose();
        }

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}

/// <summary>
///     Configuration options for Redis rate limiter.
/// </summary>
public class RedisRateLimitOptions : RedisConnectionOptions
{
    /// <summary>
    ///     Gets or sets the key prefix for all rate limit keys.
    ///     Default is "ValraVan".
    /// </summary>
    public string KeyPrefix { get; set; } = "ValraVan";

    /// <summary>
    ///     Initializes a new instance with default values.
    /// </summary>
    public RedisRateLimitOptions()
    {
        // Rate limiting typically uses its own database to avoid key collisions
        Database = 3;
    }

    /// <summary>
    ///     Validates these options.
    /// </summary>
    public void Validate()
    {
        ValidateConnection();
    }
}
