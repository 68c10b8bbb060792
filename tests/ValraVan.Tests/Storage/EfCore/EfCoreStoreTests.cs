/*
 * Exercises the EF Core stores on the in-memory SQLite schema from SqliteDb. It covers entity
 * mappings that round-trip, the event store's version numbering and optimistic check, the unit of
 * work's save path with transaction interceptors, and the dead-letter store's pending list. Writes
 * go through one context and reads through a second. The assertions therefore see what reached the
 * database, not objects still tracked by the first context.
 */
using Microsoft.EntityFrameworkCore;
using ValraVan.Domain.Entities;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Webhook.Contracts;

namespace ValraVan.Tests.Storage.EfCore;

public class EfCoreStoreTests
{
    [Fact]
    public async Task Mapped_entities_round_trip_through_the_sqlite_schema()
    {
        using var sqlite = new SqliteDb();
        await using (var db = sqlite.NewContext())
        {
            // AllowedIpRanges is a list property; reading it back through a fresh context checks
            // that its column conversion keeps the single entry.
            db.WebhookRegistrations.Add(new WebhookRegistration
            {
                SourceId = "gh", DisplayName = "GitHub", PluginKey = "github", TenantId = "t1",
                Secret = "s", Algorithm = "sha256", SignatureHeader = "X-Sig", AllowedIpRanges = ["10.0.0.0/8"],
            });
            db.FocusAttachments.Add(new FocusAttachmentEntity { TenantId = "t1", FocusKey = "f", Name = "a", ContentType = "text/plain", Content = "hi" });
            db.InboxItems.Add(new InboxItemEntity
            {
                Id = Guid.NewGuid(), TenantId = "t1", UserId = "u", Source = "github", Title = "x",
                ContentJson = """{"repo":{"name":"vv"}}""", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
        }

        await using var read = sqlite.NewContext();
        Assert.Equal(["10.0.0.0/8"], (await read.WebhookRegistrations.SingleAsync()).AllowedIpRanges!);
        Assert.Equal("hi", (await read.FocusAttachments.SingleAsync(a => a.Name == "a")).Content);
        // InboxJson.Text is translated to json_extract on SQLite.
        Assert.Equal(1, await read.InboxItems.CountAsync(i => InboxJson.Text(i.ContentJson, "repo.name") == "vv"));
    }

    [Fact]
    public async Task Event_store_appends_in_version_order_and_rejects_a_stale_expected_version()
    {
        using var sqlite = new SqliteDb();
        await using var db = sqlite.NewContext();
        var store = new EfCoreEventStore(db);
        // Create followed by Close leaves two uncommitted events on the thread. The store numbers
        // them 1 and 2 when they are appended with expected version 0.
        var thread = AgentThread.Create("claude", "s1", "u", "t1", "/p");
        thread.Close();
        var events = thread.GetUncommittedEvents().ToList();

        await store.AppendBatchAsync(events, 0);

        var stored = (await store.GetEventsAsync(thread.Id)).ToList();
        Assert.Equal([1L, 2L], stored.Select(e => e.AggregateVersion));
        Assert.Equal(2, await store.GetAggregateVersionAsync(thread.Id));
        // The stored version is now 2, so appending again with expected version 0 must throw
        // ConcurrencyException instead of adding an event.
        await Assert.ThrowsAsync<ConcurrencyException>(() => store.AppendAsync(events[0], 0));
    }

    [Fact]
    public async Task Unit_of_work_saves_the_aggregate_with_its_events_and_hands_leaving_events_to_interceptors()
    {
        using var sqlite = new SqliteDb();
        await using var db = sqlite.NewContext();
        var seen = new Capture();
        // The event and dead-letter stores are built on the same context as the unit of work, so
        // the aggregate row and its event go through one context and one connection.
        using var uow = new EfCoreUnitOfWork(db, new EfCoreEventStore(db), new EfCoreDeadLetterStore(db), interceptors: [seen]);
        var thread = AgentThread.Create("claude", "s1", "u", "t1", "/p");

        // Saving a freshly created thread stores its single creation event and clears the thread's
        // uncommitted list. It also hands that event to the interceptor after commit, as the four
        // checks below confirm.
        await uow.SaveAggregateAsync(thread, Publishes.Everything);

        await using var read = sqlite.NewContext();
        Assert.True(await read.AgentThreads.AnyAsync(t => t.Id == thread.Id));
        Assert.Equal(1, await read.Events.CountAsync(e => e.AggregateId == thread.Id));
        Assert.Empty(thread.GetUncommittedEvents());
        Assert.Single(seen.Published);

        // A veto from an interceptor keeps the write out of the database.
        seen.Veto = true;
        db.Tenants.Add(Tenant.Create("t2", "T2", "realm", "ns", "db", "role"));
        // A vetoed save returns 0 rather than throwing, and the tenant is absent when read through
        // the other context.
        Assert.Equal(0, await uow.SaveChangesAsync());
        Assert.False(await read.Tenants.AnyAsync());
    }

    [Fact]
    public async Task Dead_letter_store_lists_pending_messages_until_they_are_retried()
    {
        using var sqlite = new SqliteDb();
        await using var db = sqlite.NewContext();
        var store = new EfCoreDeadLetterStore(db);
        var message = new DeadLetterMessage { OriginalMessageId = "m1", MessageType = "T", MessageData = "{}", Reason = DeadLetterReason.MaxRetriesExceeded, LastError = "boom" };

        await store.AddAsync(message);
        Assert.Equal("m1", Assert.Single(await store.GetMessagesAsync()).OriginalMessageId);

        // After RetryAsync, GetMessagesAsync no longer returns the message.
        await store.RetryAsync(message.Id);
        Assert.Empty(await store.GetMessagesAsync());
    }

    /// <summary>
    /// Interceptor stub that records the domain events it receives after commit. While Veto is true
    /// it answers false to the before-commit check; its other hooks do nothing.
    /// </summary>
    private sealed class Capture : ITransactionInterceptor
    {
        public bool Veto { get; set; }
        public List<IDomainEvent> Published { get; } = [];
        public Task OnBeforeTransactionAsync(TransactionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// Returning false here is the veto signal the unit of work acts on.
        /// </summary>
        public Task<bool> OnBeforeCommitAsync(TransactionContext context, CancellationToken cancellationToken = default) => Task.FromResult(!Veto);
        public Task OnAfterCommitAsync(TransactionContext context, CancellationToken cancellationToken = default)
        {
            Published.AddRange(context.DomainEvents);
            return Task.CompletedTask;
        }
        public Task OnRollbackAsync(TransactionContext context, Exception exception, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
