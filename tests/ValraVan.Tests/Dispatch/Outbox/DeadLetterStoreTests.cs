/*
 * Runs the dead-letter store against the SQLite-backed OutboxTestHost. Entries are added out of
 * order, listed by reason and age, settled by retry or discard, and counted by status. Settled
 * entries are then purged by age.
 */
using Dispatch.IO;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Dispatch.Outbox;

public class DeadLetterStoreTests
{
    [Fact]
    public async Task Entries_stay_open_until_resolved_and_are_counted_by_resolution()
    {
        await using var host = new OutboxTestHost();
        using var scope = host.Services.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IDeadLetterStore>();

        // CreatedAt is set back by minutesAgo, so the ordering and the cleanup window below act on
        // known ages.
        DeadLetterEntry Entry(string reason, int minutesAgo) => new()
        {
            OriginalMessageId = Guid.NewGuid(), MessageType = "shipped", Payload = [1, 2], Source = "outbox",
            Reason = reason, TotalAttempts = 5, CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo),
        };
        var older = Entry("max-retries", 10);
        var newer = Entry("max-retries", 5);
        var other = Entry("no-route", 1);
        // Insertion order differs from age order, so the ordering asserted next must come from
        // CreatedAt.
        foreach (var e in new[] { newer, other, older })
            await store.AddAsync(e, default);

        // Filtering by reason drops the no-route entry, and the rest come back oldest first.
        Assert.Equal([older.Id, newer.Id], (await store.GetEntriesAsync(10, "max-retries", default)).Select(e => e.Id));
        Assert.Equal(3, (await store.GetEntriesAsync(10, null, default)).Count);

        await store.RetryAsync(older.Id, default);
        await store.ResolveAsync(other.Id, DeadLetterResolution.Discarded, default);
        // Resolving an id that was never stored changes no count; the statistics below show this.
        await store.ResolveAsync(Guid.NewGuid(), DeadLetterResolution.Resolved, default);

        Assert.Equal([newer.Id], (await store.GetEntriesAsync(10, null, default)).Select(e => e.Id));
        Assert.Equal(new DeadLetterStatistics(1, 1, 1, 0), await store.GetStatisticsAsync(default));

        // Only settled entries created before the window go; the open one stays.
        Assert.Equal(1, await store.CleanupResolvedAsync(TimeSpan.FromMinutes(8), default));
        // Only the retried entry (10 minutes old) is both settled and older than 8 minutes. Its
        // removal takes the second field from 1 to 0, while the discarded 1-minute entry keeps the
        // third at 1.
        Assert.Equal(new DeadLetterStatistics(1, 0, 1, 0), await store.GetStatisticsAsync(default));
    }
}
