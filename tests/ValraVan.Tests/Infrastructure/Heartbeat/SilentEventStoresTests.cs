/*
 * Writes five silent events through the EF Core log into a migrated SQLite file. It then reads
 * them back through the read store as buckets grouped by source and category, checking the time
 * cutoff, the order by count, the cap on bucket count and the sample summary.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Infrastructure.Heartbeat;
using ValraVan.Tests.Infrastructure.Inbox;

namespace ValraVan.Tests.Infrastructure.Heartbeat;

/// <summary>The silent-event log and its bucketed read side on SQLite.</summary>
public sealed class SilentEventStoresTests
{
    [Fact]
    public async Task Silent_events_fold_by_source_and_category_most_frequent_first()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var log = new EfCoreSilentEventLog(db.Factory, NullLogger<EfCoreSilentEventLog>.Instance);
        var t0 = DateTime.UtcNow;
        // Five hours old, so the one-hour cutoff below drops it; without the cutoff the push
        // bucket would count three.
        await log.WriteAsync(Event("github", "push", "old push", t0.AddHours(-5)));
        await log.WriteAsync(Event("github", "push", "push 1", t0.AddMinutes(-2)));
        await log.WriteAsync(Event("github", "push", "push 2", t0.AddMinutes(-1)));
        await log.WriteAsync(Event("github", null, "star", t0.AddMinutes(-3)));
        await log.WriteAsync(Event("mail", "newsletter", "weekly", t0.AddMinutes(-4)));

        // Three buckets fall in the window: github/push with 2, github/null with 1 and
        // mail/newsletter with 1. With top 2, the asserts expect github/push first and github/null
        // second, so mail is cut.
        var buckets = await new EfCoreSilentEventReadStore(db.Factory).GetSilentSummaryAsync(t0.AddHours(-1), top: 2);

        Assert.Equal(2, buckets.Count);
        // The sample is the newest event's summary: push 2, at one minute back, wins over push 1
        // at two minutes back.
        Assert.Equal(("github", "push", 2, "push 2"), (buckets[0].Source, buckets[0].Category, buckets[0].Count, buckets[0].SampleSummary));
        Assert.Equal(("github", null, "star"), (buckets[1].Source, buckets[1].Category, buckets[1].SampleSummary));
    }

    private static SilentEventRecord Event(string source, string? category, string summary, DateTime at) => new()
    {
        TenantId = "t1", Source = source, EventType = source + ".event", Category = category, Summary = summary, ClassifiedAt = at,
    };
}
