/*
 * Runs the EF Core saga state, timeout and tombstone stores against a SQLite in-memory database.
 * That database exists only while its one open connection lives. xUnit creates a new instance for
 * each test, so each test gets fresh tables from EnsureCreated. The tests check version checks on
 * state saves, one-time claiming of due timeouts, skipping of timeouts whose stored type name no
 * longer resolves, and tombstone expiry.
 */
using Dispatch.IO.Saga;
using Dispatch.IO.Saga.EfCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Dispatch.Saga;

public sealed class EfCoreSagaStoresTests : IDisposable
{
    public sealed record Reminder(string Text);

    public sealed class NoteState : SagaState
    {
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Supplies the keys and column conversions the store entities need in this database.
    /// </summary>
    private sealed class SagaDb(DbContextOptions<SagaDb> options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder b)
        {
            // SQLite cannot compare DateTimeOffset columns, so they are stored as sortable numbers.
            var instant = new DateTimeOffsetToBinaryConverter();
            b.Entity<SagaInstanceEntity>(e =>
            {
                // One saga instance row exists per saga type and correlation id.
                e.HasKey(x => new { x.SagaType, x.CorrelationId });
                e.Property(x => x.CreatedAt).HasConversion(instant);
                e.Property(x => x.UpdatedAt).HasConversion(instant);
            });
            b.Entity<SagaTimeoutEntity>(e => e.Property(x => x.DueAt).HasConversion(instant));
            b.Entity<SagaTombstoneEntity>(e =>
            {
                // Recording the same saga name and correlation id twice maps to one key.
                e.HasKey(x => new { x.SagaName, x.CorrelationId });
                e.Property(x => x.ExpiresAt).HasConversion(instant);
            });
        }
    }

    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly ServiceProvider _sp;

    public EfCoreSagaStoresTests()
    {
        _connection.Open();
        // The first call registers the stores over SagaDb; the second adds a state store for
        // NoteState.
        _sp = new ServiceCollection()
            .AddDispatchSagaEfCore<SagaDb>(o => o.UseSqlite(_connection))
            .AddDispatchSagaEfCoreState<SagaDb, NoteState>()
            .BuildServiceProvider();
        using var scope = _sp.CreateScope();
        // The tables are created once here, through the same connection every scope reuses.
        scope.ServiceProvider.GetRequiredService<SagaDb>().Database.EnsureCreated();
    }

    public void Dispose()
    {
        // The provider goes first, then the connection, whose disposal drops the in-memory
        // database.
        _sp.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public async Task State_store_round_trips_and_rejects_a_stale_version()
    {
        using var scope = _sp.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<ISagaStateStore<NoteState>>();
        await store.SaveAsync(new NoteState { CorrelationId = "n", Note = "first" }, default);

        var loaded = (await store.LoadAsync("n", default))!;
        // Both copies are loaded at version 1. Saving one moves the stored version on, which
        // leaves the other stale.
        var stale = (await store.LoadAsync("n", default))!;
        loaded.Note = "second";
        await store.SaveAsync(loaded, default);
        await Assert.ThrowsAsync<SagaConcurrencyException>(() => store.SaveAsync(stale, default));
        // A brand-new state with an existing id carries no current version, so a save from another
        // scope is rejected too.
        using (var racer = _sp.CreateScope())
            await Assert.ThrowsAsync<SagaConcurrencyException>(() => racer.ServiceProvider
                .GetRequiredService<ISagaStateStore<NoteState>>().SaveAsync(new NoteState { CorrelationId = "n" }, default));

        var current = (await store.LoadAsync("n", default))!;
        // The first save gives version 1 and the update gives 2.
        Assert.Equal(("second", 2), (current.Note, current.Version));
        await store.DeleteAsync("n", default);
        Assert.Null(await store.LoadAsync("n", default));
    }

    [Fact]
    public async Task Timeout_store_hands_out_only_due_timeouts_once_and_cancels_by_instance()
    {
        var store = _sp.GetRequiredService<ISagaTimeoutStore>();
        var now = DateTimeOffset.UtcNow;
        SagaTimeout Timeout(string id, TimeSpan due) => new()
        {
            SagaName = "s", CorrelationId = id, DueAt = now + due, MessageType = typeof(Reminder), Message = new Reminder(id),
        };
        await store.ScheduleAsync(Timeout("late", TimeSpan.FromHours(1)), default);
        await store.ScheduleAsync(Timeout("due", -TimeSpan.FromSeconds(1)), default);
        await store.ScheduleAsync(Timeout("cancelled", -TimeSpan.FromSeconds(2)), default);
        // "cancelled" was already due, so only cancelling it keeps it out of the claim below.
        await store.CancelAsync("s", "cancelled", default);

        // At now, only "due" qualifies: "late" is an hour ahead and "cancelled" was removed.
        var claimed = Assert.Single(await store.ClaimDueAsync(now, 10, default));
        Assert.Equal(new Reminder("due"), claimed.Message);
        // A claimed timeout is not handed out again.
        Assert.Empty(await store.ClaimDueAsync(now, 10, default));
        // Moving the clock two hours ahead makes "late" due.
        Assert.Equal("late", Assert.Single(await store.ClaimDueAsync(now.AddHours(2), 10, default)).CorrelationId);
    }

    [Fact]
    public async Task A_due_timeout_whose_type_no_longer_resolves_does_not_cost_the_earlier_ones()
    {
        var store = _sp.GetRequiredService<ISagaTimeoutStore>();
        var now = DateTimeOffset.UtcNow;
        // "due" fell due 2 seconds ago and "renamed" 1 second ago.
        foreach (var (id, secondsAgo) in new[] { ("due", 2), ("renamed", 1) })
            await store.ScheduleAsync(new SagaTimeout
            {
                SagaName = "s", CorrelationId = id, DueAt = now.AddSeconds(-secondsAgo), MessageType = typeof(Reminder), Message = new Reminder(id),
            }, default);
        using (var scope = _sp.CreateScope())
        {
            // The stored type name is overwritten with one that cannot be resolved, as if the
            // message type had been renamed.
            await scope.ServiceProvider.GetRequiredService<SagaDb>().Set<SagaTimeoutEntity>()
                .Where(t => t.CorrelationId == "renamed")
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.MessageType, "Gone.Reminder, Gone"));
        }

        // The unresolvable timeout is skipped, and the earlier one still comes back.
        Assert.Equal("due", Assert.Single(await store.ClaimDueAsync(now, 10, default)).CorrelationId);
    }

    [Fact]
    public async Task Tombstone_store_remembers_completed_instances_until_expiry()
    {
        var store = _sp.GetRequiredService<ISagaTombstoneStore>();
        await store.RecordAsync("s", "done", default);
        // The second record for the same key does not throw.
        await store.RecordAsync("s", "done", default);

        Assert.True(await store.ExistsAsync("s", "done", default));
        Assert.False(await store.ExistsAsync("s", "other", default));

        using (var scope = _sp.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SagaDb>();
            // Pushing the expiry into the past makes the tombstone count as gone.
            await db.Set<SagaTombstoneEntity>().ExecuteUpdateAsync(s => s.SetProperty(t => t.ExpiresAt, DateTimeOffset.UtcNow.AddSeconds(-1)));
        }
        Assert.False(await store.ExistsAsync("s", "done", default));
    }
}
