/*
 * Resolves the Redis inbox under a new key prefix per test and checks the message life cycle.
 * Duplicate ids are refused, processed messages leave the pending list and are counted and cleaned
 * up, and failures back off before ending as Failed at the retry limit. Stored reads a message's
 * JSON straight from its prefix:id key to inspect retry fields.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Infrastructure.Messaging;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisInboxTests
{
    /// <summary>
    /// A fresh prefix per call keeps tests on the shared database from seeing each other's
    /// messages.
    /// </summary>
    private static IInbox Resolve(string? prefix = null) => new ServiceCollection().AddLogging().AddSingleton(RedisTestDb.Redis)
        .AddRedisInbox(o => { o.Database = RedisTestDb.Database; o.KeyPrefix = prefix ?? RedisTestDb.NewId("inbox"); })
        .BuildServiceProvider().GetRequiredService<IInbox>();

    private static async Task<InboxMessage> Stored(string prefix, string id) => JsonSerializer.Deserialize<InboxMessage>(
        (string)(await RedisTestDb.Redis.GetDatabase().StringGetAsync($"{prefix}:{id}"))!, SafeJson.CamelCase)!;

    [Fact]
    public async Task Duplicates_are_rejected_and_processed_messages_leave_pending_and_are_cleaned_up()
    {
        var inbox = Resolve();
        var first = new InboxMessage { Id = "m1", MessageType = "t" };

        Assert.True(await inbox.AddAsync(first));
        Assert.False(await inbox.AddAsync(new InboxMessage { Id = "m1" }));
        // m1 already exists, so only m2 is added and the batch returns 1.
        Assert.Equal(1, await inbox.AddBatchAsync([new InboxMessage { Id = "m1" }, new InboxMessage { Id = "m2" }]));
        Assert.Equal(["m1", "m2"], (await inbox.GetPendingAsync()).Select(m => m.Id).Order());

        await inbox.MarkAsProcessedAsync("m1");
        Assert.Equal(["m2"], (await inbox.GetPendingAsync()).Select(m => m.Id));
        var stats = await inbox.GetStatisticsAsync();
        Assert.Equal((1L, 1L), (stats.PendingCount, stats.ProcessedCount));

        // A zero age makes every processed message old enough, so m1 is removed.
        Assert.Equal(1, await inbox.CleanupProcessedAsync(TimeSpan.Zero));
        Assert.False(await inbox.ExistsAsync("m1"));
    }

    [Fact]
    public async Task Failures_back_off_and_fail_the_message_at_its_retry_limit()
    {
        var prefix = RedisTestDb.NewId("inbox");
        var inbox = Resolve(prefix);
        await inbox.AddAsync(new InboxMessage { Id = "m", MaxRetries = 2 });

        // First failure: RetryCount becomes 1 and RetryAfter lands 8 to 10 seconds ahead, which
        // keeps the message out of both the pending and the retryable reads until then.
        await inbox.MarkAsFailedAsync("m", "boom");
        var stored = await Stored(prefix, "m");
        Assert.Equal((1, "boom"), (stored.RetryCount, stored.LastError));
        Assert.InRange(stored.RetryAfter!.Value - DateTime.UtcNow, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(10));
        Assert.Empty(await inbox.GetPendingAsync()); // backing off
        Assert.Empty(await inbox.GetRetryableAsync()); // not due yet

        // The second failure reaches MaxRetries of 2, so the status becomes Failed.
        await inbox.MarkAsFailedAsync("m", "boom again");
        Assert.Equal(InboxStatus.Failed, (await Stored(prefix, "m")).Status);
    }

    [Fact]
    public async Task Failed_messages_at_the_front_of_the_pending_set_do_not_hide_live_ones()
    {
        var inbox = Resolve(); // integer ids keep the pending set sorted, so "1" is read first
        // With MaxRetries 1, the first failure is final.
        await inbox.AddAsync(new InboxMessage { Id = "1", MaxRetries = 1 });
        await inbox.MarkAsFailedAsync("1", "boom"); // Failed, yet still in the pending set
        await inbox.AddAsync(new InboxMessage { Id = "2" });

        // With limit 1 the failed message 1 is skipped and 2 is still returned, so the limit
        // counts only messages that are returned.
        Assert.Equal(["2"], (await inbox.GetPendingAsync(limit: 1)).Select(m => m.Id));
    }
}
