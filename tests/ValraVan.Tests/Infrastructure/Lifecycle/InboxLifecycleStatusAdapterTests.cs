/*
 * Seeds one mirror row in migrated SQLite, then drives the inbox status adapter over it. It checks
 * that a state change is written and read back, that reads are keyed by adapter key, and that an
 * unknown status or a missing row throws InvalidOperationException.
 */
using ValraVan.Entities.Abstractions;
using ValraVan.Infrastructure.Lifecycle;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Tests.Infrastructure.Inbox;

namespace ValraVan.Tests.Infrastructure.Lifecycle;

/// <summary>The inbox status adapter over the inbox_lifecycle_status mirror.</summary>
public sealed class InboxLifecycleStatusAdapterTests
{
    private static readonly EntityRef Item = new("inbox", "inbox-item", "item-1", "t1");

    [Fact]
    public async Task Adapter_moves_an_existing_mirror_row_within_its_vocabulary_only()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            ctx.InboxLifecycleStatuses.Add(new InboxLifecycleStatusEntity
                { TenantId = "t1", AdapterKey = "inbox", EntityId = "item-1", StatusId = "open" });
            await ctx.SaveChangesAsync();
        }
        // The adapter's vocabulary is open and done; the Done call below shows the match is
        // case-sensitive.
        var adapter = new InboxLifecycleStatusAdapter("inbox", ["open", "done"], db.Factory);

        await adapter.ApplyStateChangeAsync(Item, "done");

        Assert.Equal("done", await adapter.ReadStateAsync(Item));
        // The same entity under another adapter key finds no row, so the read returns null.
        Assert.Null(await adapter.ReadStateAsync(Item with { AdapterKey = "other" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.ApplyStateChangeAsync(Item, "Done"));
        // The adapter only updates existing rows: an unknown entity id throws instead of inserting
        // one.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => adapter.ApplyStateChangeAsync(Item with { EntityId = "missing" }, "open"));
    }
}
