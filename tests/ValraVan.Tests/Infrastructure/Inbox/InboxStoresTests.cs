/*
 * Tests the inbox producer and two stores against a migrated SQLite database from MigratedSqlite.
 * PostgresInboxProducer writes items through the database's context factory. PostgresInboxStore
 * reads them back limited to a user, tenant or role. PostgresInboxAggregateStore keeps one head
 * row per aggregate key and handles child events, lifecycle saves and remote closes. Each producer
 * uses NoRules, so drafts reach the database unchanged, and each test creates and disposes its own
 * database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Tests.Infrastructure.Inbox;

/// <summary>Producer, list store and aggregate store over 075's migrated SQLite schema.</summary>
public sealed class InboxStoresTests
{
    /// <summary>
    /// Rule engine that returns every draft as it came in.
    /// </summary>
    private sealed class NoRules : IInboxRuleEngine
    {
        public InboxItemDraft Apply(InboxItemDraft draft, string tenantId) => draft;
    }

    /// <summary>
    /// User u1 in tenant t1, the owner of items emitted in these tests.
    /// </summary>
    private static readonly ScopeContext Owner = ScopeContext.FromAuthenticated("u1", "t1");

    private static PostgresInboxProducer Producer(MigratedSqlite db) =>
        new(db.Factory, new NoRules(), NullLogger<PostgresInboxProducer>.Instance, errorDetector: db.ErrorDetector);

    [Fact]
    public async Task Emitted_item_is_owned_deduplicated_and_leaves_the_unread_set_when_acknowledged()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new PostgresInboxStore(db.Factory);
        var draft = new InboxItemDraft { Title = "Build failed", Source = "ci", SourceId = "run-7", ContentType = "ci.build" };

        var id = await Producer(db).EmitAsync(Owner, draft);
        // Emitting the identical draft a second time returns the first id instead of creating a
        // row, and the single row's OccurrenceCount becomes 2.
        Assert.Equal(id, await Producer(db).EmitAsync(Owner, draft));

        Assert.Equal("Build failed", (await store.GetByIdAsync(Owner, id))!.Title);
        // A different user in the same tenant gets null for the owner's item.
        Assert.Null(await store.GetByIdAsync(ScopeContext.FromAuthenticated("u2", "t1"), id));
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            Assert.Equal(2, (await ctx.InboxItems.SingleAsync()).OccurrenceCount);

        Assert.Equal(1, await store.GetUnreadCountAsync(Owner));
        // Acknowledging the item takes the owner's unread count from 1 to 0.
        Assert.True((await store.AcknowledgeAsync(Owner, id)).Success);
        Assert.Equal(0, await store.GetUnreadCountAsync(Owner));
    }

    [Theory]
    [InlineData("ops", true)]
    [InlineData("dev", false)]
    public async Task Approver_row_is_visible_only_to_holders_of_a_target(string role, bool visible)
    {
        await using var db = await MigratedSqlite.CreateAsync();
        // The item is addressed to the target "Role:ops" in tenant t1 rather than to a user. A
        // reader holding role ops sees it, and a reader holding dev gets null.
        var id = await Producer(db).EmitToApproversAsync("t1", ["Role:ops"], new InboxItemDraft { Title = "Approve deploy" });

        var item = await new PostgresInboxStore(db.Factory)
            .GetByIdAsync(ScopeContext.FromAuthenticated("u9", "t1", roles: [role]), id);

        Assert.Equal(visible, item is not null);
    }

    [Fact]
    public async Task Eight_first_events_of_a_tenant_racing_for_its_head_all_get_the_one_head()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new PostgresInboxAggregateStore(db.Factory, Producer(db), NullLogger<PostgresInboxAggregateStore>.Instance);
        const string key = "heartbeat:health:t1";

        // As the heartbeat triage files each event, on threads of their own (SQLite's calls complete
        // synchronously): the losers of the insert race read the winner's head.
        var heads = await Task.WhenAll(Enumerable.Range(1, 8).Select(_ => Task.Run(() =>
            store.GetOrCreateAsync("t1", key, _ => Task.FromResult(new RemoteSnapshot { Source = "heartbeat", Title = "System pulse" })))));

        await using var ctx = await db.Factory.CreateDbContextAsync();
        Assert.Equal((await ctx.InboxItems.SingleAsync(e => e.AggregateKey == key)).Id, Assert.Single(heads.Select(h => h.Id).Distinct()));
    }

    [Fact]
    public async Task Aggregate_head_takes_children_and_rejects_a_stale_lifecycle_save()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new PostgresInboxAggregateStore(db.Factory, Producer(db), NullLogger<PostgresInboxAggregateStore>.Instance);
        const string key = "github:t1:acme/web#42";

        await store.GetOrCreateAsync("t1", key,
            _ => Task.FromResult(new RemoteSnapshot { Source = "github", Title = "PR 42", UserId = "u1" }));
        // Files a child event under the head found by key and returns the child's id, which is
        // checked below against ParentItemId.
        var child = await store.AttachEventAsync("t1", key,
            new InboxItemDraft { Title = "review requested", Source = "github", ContentType = "github.pull_request.review_requested" });

        // Read after the attach: a significant child bumps the head's lifecycle sequence.
        var head = (await store.GetByKeyAsync("t1", key))!;
        // Both copies are loaded at the same lifecycle point. The head's save goes first, so the
        // stale copy's save throws InboxAggregateConcurrencyException.
        var stale = (await store.GetByKeyAsync("t1", key))!;
        head.Ack("u1");
        // DequeueEvents hands the pending lifecycle events over to the save.
        await store.SaveLifecycleAsync(head, head.DequeueEvents());
        stale.Ack("u2");
        await Assert.ThrowsAsync<InboxAggregateConcurrencyException>(
            () => store.SaveLifecycleAsync(stale, stale.DequeueEvents()));

        await using var ctx = await db.Factory.CreateDbContextAsync();
        Assert.Equal(head.Id, (await ctx.InboxItems.SingleAsync(e => e.Id == child)).ParentItemId);
        Assert.Equal(LocalStatus.Acked, (await store.GetByKeyAsync("t1", key))!.Lifecycle.Status);
        // Only u1's acknowledgement was written. The stale save by u2 left no "acked" activity
        // row.
        Assert.Equal("u1", (await ctx.InboxActivity.SingleAsync(a => a.Action == "acked")).Actor);
    }

    [Fact]
    public async Task Remote_close_leaves_a_rejected_head_rejected()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new PostgresInboxAggregateStore(db.Factory, Producer(db), NullLogger<PostgresInboxAggregateStore>.Instance);
        const string key = "github:t1:acme/web#43";

        var head = await store.GetOrCreateAsync("t1", key,
            _ => Task.FromResult(new RemoteSnapshot { Source = "github", Title = "PR 43", UserId = "u1" }));
        head.Resolve(InboxResolution.Rejected, "not wanted", "u1");
        await store.SaveLifecycleAsync(head, head.DequeueEvents());

        // The remote close arrives after the local rejection, and the row keeps status "rejected"
        // along with its notes.
        await store.ResolveRemoteClosedAsync("t1", key, "closed upstream");

        await using var ctx = await db.Factory.CreateDbContextAsync();
        var row = await ctx.InboxItems.SingleAsync(e => e.AggregateKey == key);
        Assert.Equal("rejected", row.Status);
        Assert.Equal("not wanted", row.ResolutionNotes);
    }
}
