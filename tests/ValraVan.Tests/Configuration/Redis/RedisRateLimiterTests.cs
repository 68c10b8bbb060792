/*
 * Tests the Redis rate limiter against a live local Redis. Covered: counting within a window with
 * per-call cost, checks that do not consume, denial with a retry delay, reset, and fail-open when
 * the server is unreachable. Each limiter gets a random KeyPrefix, so key "k" is private to its
 * test.
 */
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Configuration.Redis;
using ValraVan.Configuration.Redis.Extensions;
using ValraVan.Coordination;

namespace ValraVan.Tests.Configuration.Redis;

/// <summary>Runs against a real redis-server on 127.0.0.1:6379.</summary>
public class RedisRateLimiterTests
{
    private static IRateLimiter Limiter() => new ServiceCollection()
        .AddRedisRateLimiter(o => { o.ConnectionString = "127.0.0.1:6379"; o.KeyPrefix = "t" + Guid.NewGuid().ToString("N"); })
        .BuildServiceProvider().GetRequiredService<IRateLimiter>();

    [Fact]
    public async Task Requests_are_counted_in_the_window_until_the_limit_then_denied()
    {
        var limiter = Limiter();
        var window = TimeSpan.FromMinutes(1);

        // With limit 3: consume 1 gives count 1 and 2 remaining, check leaves that unchanged, cost
        // 2 brings the count to 3 with 0 remaining, and the next call is denied.
        var first = await limiter.ConsumeAsync("k", 3, window);
        var check = await limiter.CheckAsync("k", 3, window);
        var second = await limiter.ConsumeAsync("k", 3, window, cost: 2);
        var denied = await limiter.ConsumeAsync("k", 3, window);
        var status = await limiter.GetStatusAsync("k", 3, window);

        Assert.Equal((true, 2, 1), (first.IsAllowed, first.Remaining, first.CurrentCount));
        Assert.Equal((true, 2, 1), (check.IsAllowed, check.Remaining, check.CurrentCount));
        Assert.Equal((true, 0, 3), (second.IsAllowed, second.Remaining, second.CurrentCount));
        Assert.False(denied.IsAllowed);
        // The window started moments ago, so the retry delay is most of the one-minute window.
        Assert.InRange(denied.RetryAfter, TimeSpan.FromSeconds(50), window);
        Assert.True(status.IsExceeded);

        await limiter.ResetAsync("k");
        Assert.True((await limiter.ConsumeAsync("k", 3, window)).IsAllowed);
        await limiter.ResetAsync("k");
    }

    [Fact]
    public async Task A_cost_above_what_remains_is_denied_without_being_counted()
    {
        var limiter = Limiter();
        var window = TimeSpan.FromMinutes(1);

        // Cost 3 of 5 is counted; the second cost 3 exceeds the 2 remaining, so it is denied and
        // not counted, leaving 2.
        await limiter.ConsumeAsync("k", 5, window, cost: 3);
        var denied = await limiter.ConsumeAsync("k", 5, window, cost: 3);
        var left = await limiter.CheckAsync("k", 5, window);

        Assert.False(denied.IsAllowed);
        Assert.Equal(2, left.Remaining);
        await limiter.ResetAsync("k");
    }

    [Fact]
    public async Task An_unreachable_store_fails_open_with_the_full_limit()
    {
        // Port 1 with no retries and 200 ms timeouts makes the connection fail quickly.
        using var limiter = new RedisRateLimiter(new RedisRateLimitOptions
        {
            ConnectionString = "127.0.0.1:1", ConnectRetry = 0,
            ConnectTimeout = TimeSpan.FromMilliseconds(200), SyncTimeout = TimeSpan.FromMilliseconds(200),
        });

        var check = await limiter.CheckAsync("k", 10, TimeSpan.FromMinutes(1));
        var consume = await limiter.ConsumeAsync("k", 10, TimeSpan.FromMinutes(1), cost: 3);

        // Failing open, check reports the full limit, consume reports the limit minus cost as if
        // counted, and each of the two calls adds to FailOpenCount.
        Assert.Equal((true, 10, 0), (check.IsAllowed, check.Remaining, check.CurrentCount));
        Assert.Equal((true, 7, 3), (consume.IsAllowed, consume.Remaining, consume.CurrentCount));
        Assert.Equal(2, limiter.FailOpenCount);
    }
}
