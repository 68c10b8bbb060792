/*
 * Tests FireChannelPool, which queues messages in single-producer rings and a multi-producer ring,
 * together with its health check and background service. FullPool fills a pool to its exact room
 * so that the next enqueue meets the chosen overflow strategy. The other tests cover drain order,
 * option validation and the background service that hands drained messages to an IFireDispatcher.
 */
using Dispatch;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace ValraVan.Tests.Dispatch.Core;

public class FireChannelPoolTests
{
    /// <summary>One slot is kept free in each ring, so a 1024 SPSC ring plus a 1024 MPSC ring hold 2046.</summary>
    private const int Room = 2 * 1023;

    /// <summary>
    /// One SPSC channel and the smallest allowed capacities keep the fill short. Each of the Room
    /// enqueues must finish at once, or the rings hold less than this class assumes.
    /// </summary>
    private static FireChannelPool FullPool(FireOverflowStrategy strategy)
    {
        var pool = new FireChannelPool(new FireChannelPoolOptions
        {
            SpscChannels = 1, SpscCapacity = 1024, MpscCapacity = 1024, OverflowStrategy = strategy,
        });
        for (var i = 0; i < Room; i++)
            Assert.True(pool.EnqueueAsync(i).IsCompletedSuccessfully);
        return pool;
    }

    [Fact]
    public void Enqueued_messages_drain_in_order()
    {
        using var pool = new FireChannelPool(new FireChannelPoolOptions());
        foreach (var m in new object[] { "a", 2, "c" })
            Assert.True(pool.EnqueueAsync(m).IsCompletedSuccessfully);

        var batch = new object[8];
        Assert.Equal(3, pool.ApproximateCount);
        // DrainBatch copies messages into the start of the buffer in enqueue order and returns how
        // many it took.
        Assert.Equal(3, pool.DrainBatch(batch));
        Assert.Equal(new object[] { "a", 2, "c" }, batch[..3]);
        Assert.Equal(0, pool.ApproximateCount);
    }

    [Theory]
    [InlineData(FireOverflowStrategy.DropSilent)]
    [InlineData(FireOverflowStrategy.DropWithWarning)]
    public async Task A_full_pool_drops_and_counts_the_incoming_message(FireOverflowStrategy strategy)
    {
        using var pool = FullPool(strategy);
        var health = new DispatchHealthCheck(pool);
        var context = new HealthCheckContext();

        // Health is checked once before the drop and twice after it. The first check after the
        // drop is Degraded and the next is Healthy again, so only the check that follows a drop
        // reports it.
        Assert.Equal(HealthStatus.Healthy, (await health.CheckHealthAsync(context)).Status);
        // Under either drop strategy the overflowing enqueue still completes at once, and the
        // caller is not told of the drop.
        Assert.True(pool.EnqueueAsync("dropped").IsCompletedSuccessfully);

        Assert.Equal(1, pool.MessagesDropped);
        Assert.Equal(1, pool.MpscOverflows);
        Assert.Equal(1024, pool.MpscSpillovers);
        Assert.Equal(0, pool.BackpressureWaits);
        // The dropped message is not among the drained ones: exactly Room come out.
        Assert.Equal(Room, pool.DrainBatch(new object[4096]));
        Assert.Equal(HealthStatus.Degraded, (await health.CheckHealthAsync(context)).Status);
        Assert.Equal(HealthStatus.Healthy, (await health.CheckHealthAsync(context)).Status);
    }

    [Fact]
    public async Task Backpressure_holds_the_producer_until_a_drain_frees_a_slot()
    {
        using var pool = FullPool(FireOverflowStrategy.Backpressure);

        // With Backpressure the overflowing enqueue stays pending instead of being dropped.
        var late = pool.EnqueueAsync("late").AsTask();
        Assert.False(late.IsCompleted);
        // Taking one message from channel 1 frees a slot, which lets the pending producer finish.
        Assert.Equal(1, pool.DrainChannel(1, new object[1]));
        await late.WaitAsync(TimeSpan.FromSeconds(10));

        using var cts = new CancellationTokenSource();
        // Cancelling a producer that waits for room ends it with OperationCanceledException. It
        // still counts as a backpressure wait, giving 2 in all.
        var cancelled = pool.EnqueueAsync("cancelled", cts.Token).AsTask();
        await cts.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.WaitAsync(TimeSpan.FromSeconds(10)));

        var rest = new object[4096];
        Assert.Equal(Room, pool.DrainBatch(rest));
        // 2046 minus the one drained message plus "late" is again Room, and "late" comes out last,
        // at index 2045.
        Assert.Equal("late", rest[Room - 1]);
        Assert.Equal(0, pool.MessagesDropped);
        Assert.Equal(2, pool.BackpressureWaits);
    }

    /// <summary>
    /// 100 is raised to the floor of 1024, 3000 goes up to the next power of two (4096), and 8192
    /// already is one. Validate writes the rounded value back into the options.
    /// </summary>
    [Theory]
    [InlineData(100, 1024)]
    [InlineData(3000, 4096)]
    [InlineData(8192, 8192)]
    public void Capacities_round_up_to_a_power_of_two_of_at_least_1024(int asked, int expected)
    {
        var options = new FireChannelPoolOptions { SpscCapacity = asked, MpscCapacity = asked };
        options.Validate();
        Assert.Equal(expected, options.SpscCapacity);
        Assert.Equal(expected, options.MpscCapacity);
    }

    /// <summary>
    /// Zero SPSC channels and batch sizes of 0 or 513 each make the constructor throw.
    /// </summary>
    [Theory]
    [InlineData(0, 128)]
    [InlineData(1, 0)]
    [InlineData(1, 513)]
    public void Out_of_range_options_are_refused(int channels, int batch)
    {
        var options = new FireChannelPoolOptions { SpscChannels = channels, MaxBatchSize = batch };
        Assert.Throws<ArgumentOutOfRangeException>(() => new FireChannelPool(options));
    }

    /// <summary>
    /// The worker drains the registered pool and passes each message to the dispatcher. The throw
    /// for "bad" must not stop the messages after it, and Assert.Equivalent ignores order because
    /// two SPSC channels are in use.
    /// </summary>
    [Fact]
    public async Task Background_service_hands_fired_messages_to_the_dispatcher_past_a_failing_one()
    {
        var dispatcher = new RecordingDispatcher(expected: 3);
        var services = new ServiceCollection();
        services.AddLogging();
        services.ConfigureFireChannelPool(o => o.SpscChannels = 2);
        services.AddSingleton(sp => new FireChannelPool(sp.GetRequiredService<FireChannelPoolOptions>()));
        services.AddSingleton<IFireDispatcher>(dispatcher);
        services.AddSingleton<DispatchBackgroundService>();
        await using var sp = services.BuildServiceProvider();
        var worker = sp.GetRequiredService<DispatchBackgroundService>();
        var pool = sp.GetRequiredService<FireChannelPool>();

        await worker.StartAsync(default);
        foreach (var m in new object[] { "a", "bad", "b", 42 })
            await pool.EnqueueAsync(m);
        var seen = await dispatcher.Done.WaitAsync(TimeSpan.FromSeconds(10));
        await worker.StopAsync(default);

        Assert.Equivalent(new object[] { "a", "b", 42 }, seen);
    }

    private sealed class RecordingDispatcher(int expected) : IFireDispatcher
    {
        private readonly List<object> _seen = [];
        /// <summary>
        /// Continuations run asynchronously, so the awaiting test does not resume inside the lock
        /// on the dispatcher's thread. The result is a copy of the list, taken once the expected
        /// count is reached.
        /// </summary>
        private readonly TaskCompletionSource<List<object>> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<List<object>> Done => _done.Task;

        public Task DispatchAsync(object message, IServiceProvider serviceProvider, CancellationToken ct)
        {
            if (message is "bad") throw new InvalidOperationException("handler failed");
            // The lock guards the list in case DispatchAsync runs on several threads at once.
            lock (_seen)
            {
                _seen.Add(message);
                if (_seen.Count == expected) _done.TrySetResult([.. _seen]);
            }
            return Task.CompletedTask;
        }
    }
}
