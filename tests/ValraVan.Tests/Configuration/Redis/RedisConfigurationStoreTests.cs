/*
 * Tests resolve IConfigurationStore through UseRedisConfigurationStore against a live Redis server
 * on the loopback port 6379. Each test instance uses a random key prefix so runs do not collide.
 * They cover typed values and batch writes, listing and deleting keys under that prefix, refusing
 * bad keys, and giving up quickly on an unreachable server. They also check change events, both
 * from the store's own writes and, through keyspace notifications, from another client. The last
 * test changes the server's notify-keyspace-events setting and restores it in a finally block.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using ValraVan.Configuration;
using ValraVan.Configuration.Abstractions;
using ValraVan.Configuration.Redis;
using ValraVan.Configuration.Redis.Extensions;

namespace ValraVan.Tests.Configuration.Redis;

/// <summary>Runs against a real redis-server on 127.0.0.1:6379.</summary>
public class RedisConfigurationStoreTests
{
    private const string Server = "127.0.0.1:6379";
    /// <summary>
    /// The prefix is "t" followed by 32 hex digits, and each test instance gets its own.
    /// </summary>
    private readonly string _prefix = "t" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Each call builds a new container and store; the flag only turns on the feed that listens for
    /// keyspace notifications.
    /// </summary>
    private IConfigurationStore ResolveStore(bool notifications = false)
    {
        var services = new ServiceCollection();
        new ValraVanConfigurationBuilder(services, new ConfigurationBuilder().Build(), new ConfigurationBuilder())
            .UseRedisConfigurationStore(o =>
            {
                o.ConnectionString = Server;
                o.KeyPrefix = _prefix;
                o.EnableChangeNotifications = notifications;
            });
        return services.BuildServiceProvider().GetRequiredService<IConfigurationStore>();
    }

    /// <summary>
    /// Record equality is by value, so the typed value can be compared field by field after the
    /// round trip.
    /// </summary>
    private sealed record DbSettings(string Host, int Port);

    [Fact]
    public async Task Values_are_stored_listed_and_deleted_under_the_prefix()
    {
        var store = ResolveStore();

        await store.SetAsync("db:main", new DbSettings("pg", 5432));
        await store.SetManyAsync(new Dictionary<string, string> { ["db:replica"] = "r1", ["ui:theme"] = "dark" });

        Assert.Equal(new DbSettings("pg", 5432), await store.GetAsync<DbSettings>("db:main"));
        Assert.Equal("dark", await store.GetAsync<string>("ui:theme"));
        // Keys are listed without the store prefix, "ui:theme" is left out by the "db:" filter,
        // and Order removes any dependence on Redis's order.
        Assert.Equal(["db:main", "db:replica"], (await store.ListKeysAsync("db:")).Order());
        Assert.Equal("r1", (await store.GetAllAsync("db:"))["db:replica"]);

        Assert.True(await store.DeleteAsync("db:main"));
        // A second delete of the same key reports false.
        Assert.False(await store.DeleteAsync("db:main"));
        Assert.False(await store.ExistsAsync("db:main"));
        // When the key is missing, the default value passed in is returned.
        Assert.Equal("fallback", await store.GetAsync("db:main", "fallback"));
        // Passing null lists every key under this prefix, so this removes what the test left
        // behind.
        foreach (var key in await store.ListKeysAsync(null)) await store.DeleteAsync(key);
    }

    /// <summary>
    /// The cases are an empty key, a key with a space, and a key with a glob asterisk.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("has space")]
    [InlineData("glob*")]
    public async Task Invalid_keys_are_refused_and_a_batch_with_one_writes_nothing(string bad)
    {
        var store = ResolveStore();

        await Assert.ThrowsAsync<ArgumentException>(() => store.SetAsync(bad, "v"));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            store.SetManyAsync(new Dictionary<string, string> { ["ok"] = "1", [bad] = "2" }));
        // Because the batch holds one bad key, even the valid key "ok" must not be written, so
        // validation runs before any write.
        Assert.False(await store.ExistsAsync("ok"));
    }

    [Fact]
    public async Task A_read_from_an_unreachable_server_gives_up_after_the_set_sync_timeout()
    {
        // Port 1 is not expected to have a Redis server, and ConnectRetry 0 with short connect and
        // sync timeouts should make the failure come fast.
        var store = new RedisConfigurationStore(new RedisConfigurationStoreOptions
        {
            ConnectionString = "127.0.0.1:1", ConnectRetry = 0,
            ConnectTimeout = TimeSpan.FromMilliseconds(200), SyncTimeout = TimeSpan.FromMilliseconds(300),
        });

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Any exception type is accepted; the test checks how long the failure takes, not what
        // kind it is.
        await Assert.ThrowsAnyAsync<Exception>(() => store.ExistsAsync("k"));

        // Three seconds leaves wide room over the 200 ms connect timeout and the 300 ms sync
        // timeout.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), $"waited {clock.Elapsed}");
        store.Dispose();
    }

    [Fact]
    public async Task Writes_reach_matching_subscribers_through_the_change_feed()
    {
        var store = ResolveStore();
        var seen = new List<ConfigurationChangeEvent>();
        // Only the "app:*" pattern matches "app:mode"; the exact subscription to "other" never
        // fires.
        var handle = store.Subscribe("app:*", seen.Add);
        store.Subscribe("other", seen.Add);

        await store.SetAsync("app:mode", "on");
        await store.DeleteAsync("app:mode");
        // After the handle is disposed, the second set and delete must produce no events, so
        // exactly two are expected.
        handle.Dispose();
        await store.SetAsync("app:mode", "off");
        await store.DeleteAsync("app:mode");

        Assert.Collection(seen,
            e => Assert.Equal(("app:mode", "on", ConfigurationChangeType.Created), (e.Key, e.NewValue, e.ChangeType)),
            e => Assert.Equal(("app:mode", null, ConfigurationChangeType.Deleted), (e.Key, e.NewValue, e.ChangeType)));
    }

    [Fact]
    public async Task Writes_by_another_client_arrive_through_keyspace_notifications()
    {
        // allowAdmin is needed for the CONFIG commands sent below.
        using var admin = await ConnectionMultiplexer.ConnectAsync(Server + ",allowAdmin=true");
        var server = admin.GetServer(Server);
        var current = (await server.ConfigGetAsync("notify-keyspace-events")).FirstOrDefault().Value;
        // In Redis, K enables keyspace channels, $ enables string commands and g enables generic
        // ones such as DEL; appending them keeps the flags that were already set.
        await server.ConfigSetAsync("notify-keyspace-events", current + "K$g");
        try { await AssertFeedAsync(admin); }
        finally { await server.ConfigSetAsync("notify-keyspace-events", current); }
    }

    private async Task AssertFeedAsync(IConnectionMultiplexer admin)
    {
        var store = ResolveStore(notifications: true);
        var seen = new List<ConfigurationChangeEvent>();
        // Subscription callbacks can run on other threads, so every access to the list takes a
        // lock.
        store.Subscribe("feed:*", e => { lock (seen) seen.Add(e); });
        await Task.Delay(200); // let the pattern subscription settle

        var db = admin.GetDatabase();
        // The key is written as the prefix, a colon and the key, so the store's feed has to strip
        // the prefix and report "feed:x".
        await db.StringSetAsync($"{_prefix}:feed:x", "1");
        await db.KeyDeleteAsync($"{_prefix}:feed:x");

        // The loop polls for up to 50 rounds of 50 ms, about 2.5 seconds, and stops as soon as
        // both events have arrived.
        for (var i = 0; i < 50 && seen.Count < 2; i++) await Task.Delay(50);
        // Pub/sub callbacks may run concurrently, so arrival order is not asserted.
        lock (seen)
            Assert.Equal(
                [("feed:x", ConfigurationChangeType.Created), ("feed:x", ConfigurationChangeType.Deleted)],
                seen.Select(e => (e.Key, e.ChangeType)).OrderBy(e => e.ChangeType));
    }
}
