/*
 * Tests the retry topology helpers without a broker. RecordingChannel implements IChannel through
 * DispatchProxy, logs each call's name and arguments, and returns completed results, so publish,
 * ack, nack and declare calls can be inspected. Retry() sets five retries on a three-level ladder
 * starting at 1000 ms, doubling and capped at 3000 ms. The tests cover routing a failure by its
 * attempt header, queue declarations, level and delay arithmetic, header parsing, queue arguments
 * and option validation.
 */
using System.Reflection;
using Dispatch.IO.RabbitMQ;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace ValraVan.Tests.Dispatch.Transport;

public class RabbitMqRetryTopologyTests
{
    /// <summary>An <see cref="IChannel"/> that records every call and completes it at once.</summary>
    public class RecordingChannel : DispatchProxy
    {
        public List<(string Method, object?[] Args)> Calls { get; } = [];

        /// <summary>
        /// Returns the proxy twice: typed as IChannel for the code under test, and as the recorder
        /// for assertions.
        /// </summary>
        public static (IChannel Channel, RecordingChannel Recorder) Create()
        {
            // The proxy is a RecordingChannel instance typed as IChannel, hence the cast through
            // object.
            var channel = Create<IChannel, RecordingChannel>();
            return (channel, (RecordingChannel)(object)channel);
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add((method!.Name, args ?? []));
            var type = method.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            // Task<T> gets an already-completed task; reflection passes the null argument as the
            // default when T is a value type.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GenericTypeArguments[0]).Invoke(null, [null]);
            // Other value types, such as ValueTask, get their default, which is already complete.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

    private static RabbitMqRetryOptions Retry(RabbitMqRetryPolicy policy = RabbitMqRetryPolicy.DlxTtl) =>
        new() { Policy = policy, MaxRetryCount = 5, MaxDelayLevels = 3, InitialDelayMs = 1000, BackoffMultiplier = 2, MaxDelayMs = 3000 };

    /// <summary>
    /// No header counts as attempt 0 and goes to level 0 with the header set to 1, and attempt 1
    /// goes to level 1 as 2. Attempt 4 is held at the top level 2 of three and becomes 5. Attempt 5
    /// reaches MaxRetryCount, so the message is parked with the header left at 5.
    /// </summary>
    [Theory]
    [InlineData(null, "dispatch.retry.q.0", 1)]
    [InlineData(1, "dispatch.retry.q.1", 2)]
    [InlineData(4, "dispatch.retry.q.2", 5)]
    [InlineData(5, "dispatch.parked.q", 5)]
    public async Task Failure_moves_the_message_up_the_retry_ladder_then_parks_it(int? attempt, string queue, int headerAfter)
    {
        var (channel, recorder) = RecordingChannel.Create();
        var headers = attempt is null ? null : new Dictionary<string, object?> { [RabbitMqRetryTopology.RetryAttemptHeader] = attempt.Value };
        // Delivery tag 7 is what the ack must carry.
        var ea = new BasicDeliverEventArgs("c", 7, false, "", "q", new BasicProperties { Headers = headers }, "body"u8.ToArray());

        await RabbitMqRetryTopology.HandleFailureAsync(channel, ea, "q", Retry(), default);

        // The message is republished first and the original acked after.
        Assert.Equal(["BasicPublishAsync", "BasicAckAsync"], recorder.Calls.Select(c => c.Method));
        var publish = recorder.Calls[0].Args;
        // Argument 1 of BasicPublishAsync is the routing key, 3 the properties and 4 the body.
        Assert.Equal(queue, publish[1]);
        var sent = (BasicProperties)publish[3]!;
        Assert.Equal(headerAfter, RabbitMqRetryTopology.GetAttempt(sent.Headers));
        Assert.Equal("body"u8.ToArray(), ((ReadOnlyMemory<byte>)publish[4]!).ToArray());
        // The ack targets the failed delivery's tag.
        Assert.Equal(7UL, recorder.Calls[1].Args[0]);
    }

    [Fact]
    public async Task Failure_without_delayed_retry_is_nacked_without_requeue()
    {
        var (channel, recorder) = RecordingChannel.Create();
        var ea = new BasicDeliverEventArgs("c", 9, false, "", "q", new BasicProperties(), ReadOnlyMemory<byte>.Empty);

        // With policy None no retry queues are involved.
        await RabbitMqRetryTopology.HandleFailureAsync(channel, ea, "q", Retry(RabbitMqRetryPolicy.None), default);

        var (method, args) = Assert.Single(recorder.Calls);
        Assert.Equal("BasicNackAsync", method);
        // The arguments are delivery tag 9, multiple false and requeue false, so the broker
        // dead-letters the message rather than redelivering it.
        Assert.Equal([9UL, false, false], args[..3]);
    }

    [Fact]
    public async Task Declare_builds_one_ttl_queue_per_level_dead_lettering_back_to_the_origin()
    {
        var (channel, recorder) = RecordingChannel.Create();

        await RabbitMqRetryTopology.DeclareAsync(channel, "q", Retry(), default);

        // Only the per-level retry queues are taken from all recorded declarations.
        var retryQueues = recorder.Calls.Where(c => c.Method == "QueueDeclareAsync" && ((string)c.Args[0]!).StartsWith("dispatch.retry.", StringComparison.Ordinal)).ToList();
        Assert.Equal(["dispatch.retry.q.0", "dispatch.retry.q.1", "dispatch.retry.q.2"], retryQueues.Select(c => (string)c.Args[0]!));
        // The TTLs are 1000, 2000, then 4000 capped at 3000 ms.
        Assert.Equal([1000, 2000, 3000], retryQueues.Select(c => ((IDictionary<string, object?>)c.Args[4]!)["x-message-ttl"]));
        // Each retry queue dead-letters back with the origin queue's name as routing key.
        Assert.All(retryQueues, c => Assert.Equal("q", ((IDictionary<string, object?>)c.Args[4]!)["x-dead-letter-routing-key"]));
        // The parked queue is bound to the origin queue's own dead-letter exchange.
        Assert.Contains(recorder.Calls, c => c.Method == "QueueBindAsync" && (string)c.Args[0]! == "dispatch.parked.q" && (string)c.Args[1]! == "dispatch.dlx.q");
    }

    /// <summary>
    /// Examples: 3 retries under a cap of 5 give 3 levels, 10 under 6 give 6, and 0 retries still
    /// give 1.
    /// </summary>
    [Theory]
    [InlineData(3, 5, 3)]
    [InlineData(10, 6, 6)]
    [InlineData(0, 6, 1)]
    public void Ladder_has_one_level_per_retry_up_to_the_level_cap(int maxRetry, int maxLevels, int expected) =>
        Assert.Equal(expected, RabbitMqRetryTopology.LevelCount(new RabbitMqRetryOptions { MaxRetryCount = maxRetry, MaxDelayLevels = maxLevels }));

    /// <summary>
    /// Examples: 1000 × 2^0 = 1000 and 1000 × 2^2 = 4000. Level 10 would give 1,024,000 and is
    /// capped at 5000. 10^5000 overflows a double, yet the result is still the 7000 cap.
    /// </summary>
    [Theory]
    [InlineData(1000, 2.0, 0, 300000, 1000)]
    [InlineData(1000, 2.0, 2, 300000, 4000)]
    [InlineData(1000, 2.0, 10, 5000, 5000)]
    [InlineData(1000, 10.0, 5000, 7000, 7000)]
    public void Delay_grows_by_the_multiplier_and_stops_at_the_cap(int initial, double multiplier, int level, int cap, int expected) =>
        Assert.Equal(expected, RabbitMqRetryTopology.DelayForLevel(
            new RabbitMqRetryOptions { InitialDelayMs = initial, BackoffMultiplier = multiplier, MaxDelayMs = cap }, level));

    /// <summary>
    /// The header may come back as int, long, byte, UTF-8 bytes or a string. Text that is not a
    /// number, or null, reads as 0.
    /// </summary>
    public static TheoryData<object?, int> AttemptHeaders => new()
    {
        { 3, 3 }, { 4L, 4 }, { (byte)2, 2 }, { "6"u8.ToArray(), 6 }, { "7", 7 }, { "x", 0 }, { null, 0 },
    };

    [Theory]
    [MemberData(nameof(AttemptHeaders))]
    public void Attempt_header_is_read_in_any_width_the_broker_returns(object? raw, int expected) =>
        Assert.Equal(expected, RabbitMqRetryTopology.GetAttempt(new Dictionary<string, object?> { [RabbitMqRetryTopology.RetryAttemptHeader] = raw }));

    [Fact]
    public void Queue_dead_letters_to_its_own_dlx_for_delayed_retry_else_to_the_shared_one()
    {
        var options = new RabbitMqTransportOptions { DeadLetterExchange = "dlx", DeadLetterSuffix = ".dead" };

        // The delayed policy dead-letters to the queue's own exchange, dispatch.dlx.q.
        var delayed = RabbitMqRetryTopology.BuildQueueArguments(Retry(), options, "q")!;
        var plain = RabbitMqRetryTopology.BuildQueueArguments(Retry(RabbitMqRetryPolicy.None), options, "q")!;
        // Changed only after both argument sets were built, for the last assertion.
        options.EnableDeadLetterQueue = false;

        Assert.Equal("dispatch.dlx.q", delayed["x-dead-letter-exchange"]);
        Assert.Equal("dlx", plain["x-dead-letter-exchange"]);
        // Without delayed retry the routing key is the queue name plus the suffix.
        Assert.Equal("q.dead", plain["x-dead-letter-routing-key"]);
        // With dead-letter queues disabled, no arguments are returned even under the delayed
        // policy.
        Assert.Null(RabbitMqRetryTopology.BuildQueueArguments(Retry(), options, "q"));
    }

    [Theory]
    [InlineData(nameof(RabbitMqRetryOptions.BackoffMultiplier))]
    [InlineData(nameof(RabbitMqRetryOptions.InitialDelayMs))]
    [InlineData(nameof(RabbitMqRetryOptions.MaxDelayMs))]
    [InlineData(nameof(RabbitMqRetryOptions.MaxDelayLevels))]
    [InlineData(nameof(RabbitMqRetryOptions.MaxRetryCount))]
    public void Validate_rejects_settings_that_break_the_ladder(string property)
    {
        var retry = Retry();
        // BackoffMultiplier gets 0.5, which would shrink delays; every other property gets -1.
        typeof(RabbitMqRetryOptions).GetProperty(property)!.SetValue(retry, property == nameof(RabbitMqRetryOptions.BackoffMultiplier) ? (object)0.5 : -1);

        // The exception's ParamName names the offending property.
        Assert.Equal(property, Assert.Throws<ArgumentOutOfRangeException>(retry.Validate).ParamName);
    }
}
