using Dispatch.IO.Backplane.Redis;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace ValraVan.Tests.Dispatch.Transport;

/// <summary>Needs a redis-server listening on 127.0.0.1:6379.</summary>
public class RedisBackplaneServerTests
{
    [Fact]
    public async Task Published_envelope_reaches_a_subscriber_and_probe_answers_true()
    {
        var channel = "test-" + Guid.NewGuid().ToString("N");
        await using var backplane = new RedisBackplane(
            Options.Create(new RedisBackplaneOptions { ConnectionString = "127.0.0.1:6379" }),
            NullLogger<RedisBackplane>.Instance);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var subscription = backplane.SubscribeAsync(channel, cts.Token).GetAsyncEnumerator(cts.Token);
        var first = subscription.MoveNextAsync().AsTask();

        // The subscription is live once SubscribeAsync has run up to its first read; publish until
        // the first envelope arrives.
        while (!first.IsCompleted)
        {
            await backplane.PublishAsync(channel, "one"u8.ToArray(), cts.Token);
            await Task.WhenAny(first, Task.Delay(100, cts.Token));
        }

        Assert.True(await first);
        Assert.Equal("one"u8.ToArray(), subscription.Current.ToArray());
        Assert.True(await backplane.ProbeAsync(cts.Token));
    }

    [Fact]
    public async Task A_subscriber_that_stops_reading_with_a_full_buffer_is_disposed()
    {
        var channel = "test-" + Guid.NewGuid().ToString("N");
        await using var backplane = new RedisBackplane(
            Options.Create(new RedisBackplaneOptions { ConnectionString = "127.0.0.1:6379", InboundCapacity = 1 }),
            NullLogger<RedisBackplane>.Instance);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Not cancelled: the consumer just stops reading, as a caller that breaks out of its loop does.
        var subscription = backplane.SubscribeAsync(channel, CancellationToken.None).GetAsyncEnumerator();
        var first = subscription.MoveNextAsync().AsTask();
        while (!first.IsCompleted)
        {
            await backplane.PublishAsync(channel, "one"u8.ToArray(), cts.Token);
            await Task.WhenAny(first, Task.Delay(100, cts.Token));
        }
        Assert.True(await first);

        // More than the one-message buffer holds, none of it read.
        for (var i = 0; i < 3; i++)
            await backplane.PublishAsync(channel, "more"u8.ToArray(), cts.Token);
        await Task.Delay(500, cts.Token);

        await subscription.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
    }
}
