/*
 * Stores experience graph links in Redis as camel-case JSON through RedisGraphStore. It checks the
 * per-type counts held in experience:links:_stats: only a new link id adds to its type's count,
 * overwrites add nothing, and deleting a link lowers its count once. The stats key is cleared
 * first and the test's keys are removed at the end.
 */
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;
using ValraVan.Domain.ValueObjects;
using ValraVan.Infrastructure.Stores;
using ValraVan.SharedKernel;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisGraphStoreTests
{
    private static string Json(ExperienceGraphLink link) => JsonSerializer.Serialize(link, SafeJson.CamelCase);

    [Fact]
    public async Task Link_counts_count_new_links_once_per_type_and_drop_on_delete()
    {
        var db = RedisTestDb.Redis.GetDatabase();
        await db.KeyDeleteAsync("experience:links:_stats");
        var store = new RedisGraphStore(RedisTestDb.Redis, NullLogger<RedisGraphStore>.Instance);

        var hard = ExperienceGraphLink.CreateNew("a", "b", GraphLinkType.Hard, 0.9);
        await store.SetLinkJsonAsync(hard.Id, Json(hard));
        await store.SetLinkJsonAsync(hard.Id, Json(hard)); // overwrite: not counted again
        var strong = ExperienceGraphLink.CreateNew("a", "c", GraphLinkType.Strong, 0.7);
        var soft = ExperienceGraphLink.CreateNew("b", "c", GraphLinkType.Soft, 0.3);
        // The batch holds strong, soft and another copy of hard; only strong and soft are new,
        // giving one link of each type.
        await store.SetBatchAsync([],
            [new(strong.Id, Json(strong)), new(soft.Id, Json(soft)), new(hard.Id, Json(hard))]);
        var run = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        await store.SetLastComputationRunAsync(run);

        // The tuple order is hard, strong, soft, as the counts after the hard delete show.
        Assert.Equal((1L, 1L, 1L), await store.GetLinkCountsAsync());
        Assert.Equal(run, await store.GetLastComputationRunAsync());

        await store.DeleteLinkAsync(hard.Id);
        // The second delete finds no link, so the hard count stays at zero.
        await store.DeleteLinkAsync(hard.Id); // already gone: counts stay
        Assert.Equal((0L, 1L, 1L), await store.GetLinkCountsAsync());
        Assert.Null(await store.GetLinkJsonAsync(hard.Id));

        // The hard link is already deleted; the remaining keys are removed so the shared database
        // does not carry them into later runs.
        await db.KeyDeleteAsync(["experience:links:_stats", "experience:links:" + strong.Id, "experience:links:" + soft.Id]);
    }
}
