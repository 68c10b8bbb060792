/*
 * Runs the RabbitMQ event transport against a local broker. Two message types subscribe with the
 * same queue name and routing pattern, yet each handler receives only its own type. The Ping,
 * whose handler always throws, ends up on the dead-letter exchange. The exchange and queue names
 * are fixed, so messages left from earlier runs are tolerated.
 */
using System.Threading.Channels;
using Dispatch.IO;
using Dispatch.IO.RabbitMQ;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;

namespace ValraVan.Tests.Dispatch.Transport;

/// <summary>The RabbitMQ event transport on the broker this machine runs (127.0.0.1:5672).</summary>
public class RabbitMqEventBusTransportTests
{
    public sealed record Ping(string Id);

    public sealed record Pong(string Id);

    [Fact]
    public async Task Types_sharing_a_subscription_name_keep_their_own_messages_and_a_failed_one_is_dead_lettered()
    {
        var options = Options.Create(new RabbitMqTransportOptions
        {
            HostName = "127.0.0.1", EventExchange = "i19b-t-events", DeadLetterExchange = "i19b-t-dead",
        });
        await using var connections = new RabbitMqConnectionManager(options);
        await using (var setup = await connections.CreateChannelAsync())
        {
            // The queue is bound with the routing key the transport uses when it dead-letters Ping
            // from the "shared" subscription.
            await setup.ExchangeDeclareAsync("i19b-t-dead", ExchangeType.Direct, durable: true);
            await setup.QueueDeclareAsync("i19b-t-dead-letters", durable: false, exclusive: false, autoDelete: false);
            // Purging drops dead letters left by earlier runs.
            await setup.QueuePurgeAsync("i19b-t-dead-letters");
            await setup.QueueBindAsync("i19b-t-dead-letters", "i19b-t-dead", "i19b-t-events.shared.Ping.dlq");
        }

        await using var bus = new RabbitMqEventBusTransport(connections, new JsonMessageSerializer(), options,
            Options.Create(new RabbitMqRetryOptions()), NullLogger<RabbitMqEventBusTransport>.Instance);
        var pongs = Channel.CreateUnbounded<Pong>();
        // Both subscriptions use the same queue name and the game.* pattern, so "other.pong"
        // matches neither.
        var shared = new SubscriptionOptions { QueueName = "shared", RoutingKey = "game.*" };
        // This handler always throws, which sends each Ping down the failure path.
        await bus.SubscribeAsync<Ping>((_, _) => throw new InvalidOperationException("ping refused"), shared);
        await bus.SubscribeAsync<Pong>((p, ct) => pongs.Writer.WriteAsync(p, ct).AsTask(), shared);

        // The unrouted Pong goes out first: had it been routed, it would come before this run's Pong.
        var id = Guid.NewGuid().ToString("N");
        await bus.PublishAsync(new Pong("unrouted"), new PublishOptions { RoutingKey = "other.pong" });
        await bus.PublishAsync(new Ping(id), new PublishOptions { RoutingKey = "game.ping" });
        await bus.PublishAsync(new Pong(id), new PublishOptions { RoutingKey = "game.pong" });

        // One 20-second budget covers both waits below.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The queues are durable: a message an earlier (aborted) run left unread may come first.
        for (var got = ""; got != id; got = (await pongs.Reader.ReadAsync(timeout.Token)).Id)
            Assert.NotEqual("unrouted", got);

        // A separate channel polls the dead-letter queue until a body containing this run's id
        // appears; other letters are skipped.
        await using var check = await connections.CreateChannelAsync();
        while (true)
        {
            timeout.Token.ThrowIfCancellationRequested();
            var dead = await check.BasicGetAsync("i19b-t-dead-letters", autoAck: true);
            // The queue is empty, so the poll retries after 100 ms until the timeout cancels.
            if (dead is null) await Task.Delay(100);
            else if (System.Text.Encoding.UTF8.GetString(dead.Body.Span).Contains(id)) break;
        }

        // Nothing, including the unrouted Pong, arrived after this run's Pong.
        Assert.False(pongs.Reader.TryRead(out var stray), $"delivered after this run's Pong: {stray}");
    }
}
