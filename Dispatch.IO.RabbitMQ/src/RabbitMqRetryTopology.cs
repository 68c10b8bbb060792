/*
 * Implements broker-delayed retries on RabbitMQ for one origin queue. A fanout dead-letter
 * exchange feeds a parked queue, and a ladder of TTL retry queues expires messages back to the
 * origin queue. BuildQueueArguments supplies the origin queue's dead-letter arguments, and
 * DeclareAsync creates the exchange and queues. HandleFailureAsync then sends each failed delivery
 * to a retry queue or to the parked queue, counting attempts in a custom header. DeclareAsync must
 * have run for the same queue before HandleFailureAsync, because that method publishes through the
 * default exchange by queue name.
 */
using System.Globalization;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Per-queue DLX/TTL/parked topology for broker-delayed retries.
/// Depends only on RabbitMQ.Client — no Dispatch.IO core/stream reflection.
/// </summary>
internal static class RabbitMqRetryTopology
{
    /// <summary>
    /// Names are the prefix plus the origin queue name; retry queues also add a dot and the level,
    /// such as dispatch.retry.orders.0.
    /// </summary>
    internal const string DlxExchangePrefix = "dispatch.dlx.";
    internal const string RetryQueuePrefix = "dispatch.retry.";
    internal const string ParkedQueuePrefix = "dispatch.parked.";
    /// <summary>
    /// Holds how many retries have already been scheduled for the message; HandleFailureAsync
    /// writes it and GetAttempt reads it.
    /// </summary>
    internal const string RetryAttemptHeader = "x-dispatch-retry-attempt";

    /// <summary>
    /// Returns null when dead-lettering is off, so the origin queue gets no arguments. Under
    /// DlxTtl, rejected messages go to the per-queue fanout exchange and so reach the parked queue;
    /// other policies use the shared exchange with routing key queueName plus the suffix.
    /// </summary>
    internal static Dictionary<string, object?>? BuildQueueArguments(
        RabbitMqRetryOptions retry,
        RabbitMqTransportOptions options,
        string queueName)
    {
        if (!options.EnableDeadLetterQueue)
        {
            return null;
        }

        return retry.Policy switch
        {
            RabbitMqRetryPolicy.DlxTtl => new Dictionary<string, object?>
            {
                ["x-dead-letter-exchange"] = DlxExchangePrefix + queueName,
            },
            _ => new Dictionary<string, object?>
            {
                ["x-dead-letter-exchange"] = options.DeadLetterExchange,
                ["x-dead-letter-routing-key"] = queueName + options.DeadLetterSuffix,
            },
        };
    }

    /// <summary>
    /// Takes the smaller of MaxRetryCount and MaxDelayLevels, with both floored at 1. For example,
    /// 5 and 3 give 3 levels, and a MaxRetryCount of 0 gives a single level.
    /// </summary>
    internal static int LevelCount(RabbitMqRetryOptions retry)
    {
        var maxAttempts = retry.MaxRetryCount > 0 ? retry.MaxRetryCount : 1;
        var maxLevels = Math.Max(1, retry.MaxDelayLevels);
        return Math.Clamp(Math.Min(maxAttempts, maxLevels), 1, maxLevels);
    }

    /// <summary>
    /// Computes InitialDelayMs times BackoffMultiplier to the power of level, capped at MaxDelayMs.
    /// With 1000, 2 and level 3 that is 8000, or 5000 if MaxDelayMs is 5000. A delay of 0.4 rounds
    /// to 0 and is lifted to 1.
    /// </summary>
    internal static int DelayForLevel(RabbitMqRetryOptions retry, int level)
    {
        var maxDelayMs = Math.Max(1, retry.MaxDelayMs);
        var delay = retry.InitialDelayMs * Math.Pow(retry.BackoffMultiplier, level);
        if (double.IsNaN(delay) || double.IsInfinity(delay) || delay >= maxDelayMs)
        {
            return maxDelayMs;
        }

        return checked((int)Math.Clamp((long)Math.Round(delay), 1L, maxDelayMs));
    }

    /// <summary>
    /// Returns 0 when the header is absent, null or of an unlisted type. String values may come as
    /// byte[] from the client, hence the UTF-8 parse; wide integers are clamped into int range.
    /// </summary>
    internal static int GetAttempt(IDictionary<string, object?>? headers)
    {
        if (headers is null
            || !headers.TryGetValue(RetryAttemptHeader, out var raw)
            || raw is null)
        {
            return 0;
        }

        return raw switch
        {
            int i => i,
            long l => checked((int)Math.Clamp(l, int.MinValue, int.MaxValue)),
            short s => s,
            byte b => b,
            uint u => checked((int)Math.Min(u, int.MaxValue)),
            ulong ul => checked((int)Math.Min(ul, int.MaxValue)),
            byte[] bytes => int.TryParse(Encoding.UTF8.GetString(bytes), out var p) ? p : 0,
            string s => int.TryParse(s, out var p) ? p : 0,
            _ => 0,
        };
    }

    /// <summary>
    /// Declares DLX + retry ladder queues for one origin queue.
    /// Each retry queue has x-message-ttl and dead-letters back to the origin
    /// queue via the DEFAULT exchange (routing key = origin queue name).
    /// </summary>
    internal static async Task DeclareAsync(
        IChannel channel,
        string originQueueName,
        RabbitMqRetryOptions retry,
        CancellationToken ct)
    {
        var dlxExchange = DlxExchangePrefix + originQueueName;
        var parkedQueue = ParkedQueuePrefix + originQueueName;

        // Because the exchange is fanout, the empty routing key at the binding still catches every
        // dead-lettered message from the origin queue.
        await channel.ExchangeDeclareAsync(
                dlxExchange, type: "fanout", durable: true, autoDelete: false,
                arguments: null, passive: false, noWait: false, ct).ConfigureAwait(false);
        await channel.QueueDeclareAsync(
                parkedQueue, durable: true, exclusive: false, autoDelete: false,
                arguments: null, passive: false, noWait: false, ct).ConfigureAwait(false);
        await channel.QueueBindAsync(parkedQueue, dlxExchange, routingKey: string.Empty,
                arguments: null, noWait: false, ct).ConfigureAwait(false);

        var levels = LevelCount(retry);
        for (var level = 0; level < levels; level++)
        {
            // Each level's TTL comes from DelayForLevel. RabbitMQ refuses to redeclare an existing
            // queue with different arguments, so changing delay options alters what is declared
            // here.
            var retryQueue = RetryQueuePrefix + originQueueName + "." + level.ToString(CultureInfo.InvariantCulture);
            var args = new Dictionary<string, object?>
            {
                ["x-message-ttl"] = DelayForLevel(retry, level),
                ["x-dead-letter-exchange"] = string.Empty,
                ["x-dead-letter-routing-key"] = originQueueName,
            };

            await channel.QueueDeclareAsync(
                    retryQueue,
                    durable: true,
                    exclusive: false,
                    autoDelete: false,
                    arguments: args,
                    passive: false,
                    noWait: false,
                    ct)
                .ConfigureAwait(false);
        }
    }

    internal static async Task HandleFailureAsync(
        IChannel channel,
        BasicDeliverEventArgs ea,
        string queueName,
        RabbitMqRetryOptions retry,
        CancellationToken transportCt)
    {
        // Other policies nack without requeue, leaving the broker to dead-letter by the arguments
        // from BuildQueueArguments.
        if (retry.Policy != RabbitMqRetryPolicy.DlxTtl)
        {
            await channel.BasicNackAsync(ea.DeliveryTag, multiple: false, requeue: false, transportCt).ConfigureAwait(false);
            return;
        }

        var attempts = GetAttempt(ea.BasicProperties.Headers);
        // The body is copied once and reused for whichever queue receives the message.
        var body = ea.Body.ToArray();

        // A MaxRetryCount of 0 or less never parks; retries repeat at the last level. With 3,
        // failures at attempts 0, 1 and 2 retry, and the failure at attempt 3 parks.
        if (retry.MaxRetryCount > 0 && attempts >= retry.MaxRetryCount)
        {
            // Original passes (initial + MaxRetryCount retries) → park, do not retry.
            var parked = ParkedQueuePrefix + queueName;
            // Publishing happens before the ack, so a throwing publish leaves the delivery
            // unacked. Both calls use CancellationToken.None, so transport cancellation cannot
            // stop them.
            await channel.BasicPublishAsync(
                    exchange: string.Empty,
                    routingKey: parked,
                    mandatory: false,
                    basicProperties: CopyProperties(ea, ea.BasicProperties.Headers),
                    body: body,
                    cancellationToken: CancellationToken.None)
                .ConfigureAwait(false);
            await channel.BasicAckAsync(ea.DeliveryTag, multiple: false, CancellationToken.None).ConfigureAwait(false);
            return;
        }

        // Past the last level, the message stays on it; with 3 levels and 5 attempts, level is 2.
        var level = Math.Min(attempts, LevelCount(retry) - 1);
        var retryQueue = RetryQueuePrefix + queueName + "." + level.ToString(CultureInfo.InvariantCulture);
        // Headers are copied so the delivered message's dictionary is not altered.
        var next = new Dictionary<string, object?>(ea.BasicProperties.Headers ?? new Dictionary<string, object?>())!;
        next[RetryAttemptHeader] = attempts + 1;

        await channel.BasicPublishAsync(
                exchange: string.Empty,
                routingKey: retryQueue,
                mandatory: false,
                basicProperties: CopyProperties(ea, next),
                body: body,
                cancellationToken: CancellationToken.None)
            .ConfigureAwait(false);
        await channel.BasicAckAsync(ea.DeliveryTag, multiple: false, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Only these fields carry over to the republished message; any other property of the delivery
    /// is dropped.
    /// </summary>
    private static BasicProperties CopyProperties(BasicDeliverEventArgs ea, IDictionary<string, object?>? headers) =>
        new()
        {
            DeliveryMode = ea.BasicProperties.DeliveryMode,
            ContentType = ea.BasicProperties.ContentType,
            Headers = headers,
            CorrelationId = ea.BasicProperties.CorrelationId,
            MessageId = ea.BasicProperties.MessageId,
            Type = ea.BasicProperties.Type,
            Timestamp = ea.BasicProperties.Timestamp,
        };

    /// <summary>
    /// Informational x-death count from the first x-death entry.
    /// </summary>
    internal static int GetXDeathCount(IDictionary<string, object?>? headers)
    {
        // Returns 0 unless x-death is a non-empty List<object> whose first entry holds a long
        // count.
        if (headers is null
            || !headers.TryGetValue("x-death", out var raw)
            || raw is not List<object> list
            || list.Count == 0)
        {
            return 0;
        }

        return list[0] is IDictionary<string, object?> first
               && first.TryGetValue("count", out var countObj)
               && countObj is long count
            ? checked((int)Math.Min(count, int.MaxValue))
            : 0;
    }
}
