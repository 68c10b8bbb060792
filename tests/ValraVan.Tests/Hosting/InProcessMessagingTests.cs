/*
 * Tests the in-process wiring. The in-memory event bus routes by topic pattern, lets members of
 * one queue compete and stops delivering after unsubscribe. Shared infrastructure binds
 * Redis-backed stores and a no-op event writer when no ClickHouse settings exist. Handlers push
 * into channels, and NextAsync reads them with a timeout so that an absent delivery can be
 * asserted.
 */
using System.Threading.Channels;
using Dispatch.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Application.Abstractions;
using ValraVan.Hosting;
using ValraVan.Infrastructure.ClickHouse;
using ValraVan.Infrastructure.Stores;

namespace ValraVan.Tests.Hosting;

public class InProcessMessagingTests
{
    public sealed record Ping(int N);

    /// <summary>
    /// Returns the next value seen, or null if nothing arrives within ms milliseconds. A timeout is
    /// the only way to show that nothing was delivered.
    /// </summary>
    private static async Task<int?> NextAsync(Channel<int> seen, int ms = 300)
    {
        using var cts = new CancellationTokenSource(ms);
        try { return await seen.Reader.ReadAsync(cts.Token); }
        catch (OperationCanceledException) { return null; }
    }

    [Fact]
    public async Task In_memory_transport_routes_by_topic_shares_queues_and_stops_on_unsubscribe()
    {
        await using var sp = new ServiceCollection().AddLogging().AddDispatchInMemoryTransport().BuildServiceProvider();
        var bus = sp.GetRequiredService<IEventBus>();
        // The bus and the transport resolve to the same instance.
        Assert.Same(sp.GetRequiredService<IEventBusTransport>(), bus);

        var topic = Channel.CreateUnbounded<int>();
        var queue = Channel.CreateUnbounded<int>();
        // "inbox.*.*" matches "inbox.item.emitted" but not "webhook.events". A published string
        // matches no Ping subscriber.
        var inbox = await bus.SubscribeAsync<Ping>((p, _) => topic.Writer.WriteAsync(p.N).AsTask(),
            new SubscriptionOptions { RoutingKey = "inbox.*.*" });
        // The two queue members set no routing key, and the queue expects both pings 1 and 2
        // whatever key each carried.
        var a = await bus.SubscribeAsync<Ping>((p, _) => queue.Writer.WriteAsync(p.N).AsTask(), new SubscriptionOptions { QueueName = "q" });
        var b = await bus.SubscribeAsync<Ping>((p, _) => queue.Writer.WriteAsync(p.N).AsTask(), new SubscriptionOptions { QueueName = "q" });

        await bus.PublishAsync(new Ping(1), new PublishOptions { RoutingKey = "inbox.item.emitted" });
        await bus.PublishAsync(new Ping(2), new PublishOptions { RoutingKey = "webhook.events" });
        await bus.PublishAsync("not a ping");

        Assert.Equal(1, await NextAsync(topic));
        Assert.Null(await NextAsync(topic));
        // Members of one queue compete: each ping reaches exactly one of them.
        Assert.Equal([1, 2], new[] { (await NextAsync(queue))!.Value, (await NextAsync(queue))!.Value }.Order());
        Assert.Null(await NextAsync(queue));

        // After all three unsubscribe, ping 3 matches the topic pattern but reaches no handler.
        await inbox.UnsubscribeAsync();
        await a.UnsubscribeAsync();
        await b.UnsubscribeAsync();
        await bus.PublishAsync(new Ping(3), new PublishOptions { RoutingKey = "inbox.x.y" });
        Assert.Null(await NextAsync(topic));
        Assert.Null(await NextAsync(queue));
    }

    [Fact]
    public void Shared_infrastructure_binds_redis_stores_and_the_no_op_warehouse_without_clickhouse()
    {
        // Only a Redis connection string is configured, with no ClickHouse setting.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Redis"] = "127.0.0.1:6379,connectTimeout=500",
        }).Build();
        using var sp = new ServiceCollection().AddLogging().AddSharedInfrastructure(config).BuildServiceProvider();

        Assert.IsType<RedisFocusCacheStore>(sp.GetRequiredService<IFocusCacheStore>());
        Assert.IsType<RedisGraphStore>(sp.GetRequiredService<IGraphStore>());
        // The writer is checked by type name. No inbox event consumer may be registered.
        Assert.Equal("NoOpClickHouseEventWriter", sp.GetRequiredService<IClickHouseEventWriter>().GetType().Name);
        Assert.Empty(sp.GetServices<ValraVan.Plugin.Abstractions.IInboxEventConsumer>());
    }
}
