/*
 * Tests an outbox store's claim protocol. ClaimBatchAsync leases pending entries for a lock window
 * and returns each one with a LockedUntil stamp. MarkDispatchedAsync and MarkFailedAsync take that
 * stamp back as a claim token, and they settle the row only when the token matches. Most tests
 * resolve the store from fresh DI scopes of an OutboxTestHost, so claiming and settling run on
 * separate contexts that share only the database. The PostgreSQL test uses an interceptor to slip
 * one dispatcher's claim in between the other's candidate read and its update.
 */
using System.Data.Common;
using Dispatch.IO;
using Dispatch.IO.Outbox.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace ValraVan.Tests.Dispatch.Outbox;

public class OutboxStoreTests
{
    /// <summary>
    /// The host has to hold exactly one claimable entry, or Assert.Single fails the test. The
    /// returned LockedUntil is the token that later settle calls pass back.
    /// </summary>
    private static async Task<(Guid Id, DateTimeOffset? Lock)> ClaimOneAsync(OutboxTestHost host)
    {
        using var scope = host.Services.CreateScope();
        var e = Assert.Single(await scope.ServiceProvider.GetRequiredService<IOutboxStore>()
            .ClaimBatchAsync(10, TimeSpan.FromMinutes(1), default));
        return (e.Id, e.LockedUntil);
    }

    [Fact]
    public async Task A_claimed_entry_is_not_claimed_again_and_only_its_claim_can_settle_it()
    {
        await using var host = new OutboxTestHost();
        await host.PublishAsync(new Shipped("E-5", 1));

        var (id, claim) = await ClaimOneAsync(host);
        Assert.Equal(claim, host.Single().LockedUntil);

        using var scope = host.Services.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IOutboxStore>();
        // The entry is locked for a minute, so a claim from another scope finds nothing, even with
        // room for 10.
        Assert.Empty(await store.ClaimBatchAsync(10, TimeSpan.FromMinutes(1), default));

        // A stale claim token changes nothing; the current one does.
        await store.MarkDispatchedAsync(id, claim!.Value.AddTicks(-1), default);
        // A token only one tick earlier than the stored lock does not match, so the entry stays
        // Pending until the exact stamp is given.
        Assert.Equal(EntryStatus.Pending, host.Single().Status);
        await store.MarkDispatchedAsync(id, claim, default);
        Assert.Equal(EntryStatus.Dispatched, host.Single().Status);
    }

    [Fact]
    public async Task Claims_follow_creation_order_and_batch_size()
    {
        await using var host = new OutboxTestHost();
        foreach (var order in new[] { "1", "2", "3" })
            await host.PublishAsync(new Shipped(order, 1));

        using var scope = host.Services.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IOutboxStore>();
        var serializer = scope.ServiceProvider.GetRequiredService<IMessageSerializer>();
        // Decodes an entry's payload back into Shipped so that claim order can be compared by
        // order number.
        string Order(OutboxEntry e) => ((Shipped)serializer.Deserialize(e.Payload, typeof(Shipped))).Order;

        // With three entries and a batch size of 2, the first claim takes the two oldest. The
        // second gets only "3", because the claimed ones are locked.
        Assert.Equal(["1", "2"], (await store.ClaimBatchAsync(2, TimeSpan.FromMinutes(1), default)).Select(Order));
        Assert.Equal(["3"], (await store.ClaimBatchAsync(2, TimeSpan.FromMinutes(1), default)).Select(Order));
    }

    [Theory]
    [InlineData(0, 2)]     // first failure waits 2^1 s
    [InlineData(3, 16)]    // fourth waits 2^4 s
    [InlineData(9, 300)]   // 2^10 s is capped by the default MaxBackoff of 5 minutes
    public async Task A_failure_backs_off_exponentially_up_to_the_policy_ceiling(int retriesBefore, int expectedSeconds)
    {
        await using var host = new OutboxTestHost();
        await host.PublishAsync(new Shipped("F-6", 1));
        var (id, claim) = await ClaimOneAsync(host);

        using var scope = host.Services.CreateScope();
        // Writes RetryCount straight into the table, so high retry counts can be tested without
        // failing the entry again and again.
        await scope.ServiceProvider.GetRequiredService<OutboxDbContext>().OutboxEntries
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.RetryCount, retriesBefore));

        // The clock is read before and after MarkFailedAsync, so the expected RetryAfter is
        // bracketed by those two readings plus the expected delay.
        var before = DateTimeOffset.UtcNow;
        await scope.ServiceProvider.GetRequiredService<IOutboxStore>().MarkFailedAsync(id, "boom", claim, default);

        var entry = host.Single();
        // Besides setting Failed, a failure raises RetryCount by one and clears LockedUntil, which
        // releases the claim.
        Assert.Equal((EntryStatus.Failed, retriesBefore + 1, (DateTimeOffset?)null), (entry.Status, entry.RetryCount, entry.LockedUntil));
        Assert.InRange(entry.RetryAfter!.Value, before.AddSeconds(expectedSeconds), DateTimeOffset.UtcNow.AddSeconds(expectedSeconds));
    }

    /// <summary>Runs an action once, after the first reader command on its context.</summary>
    private sealed class AfterFirstRead(Func<Task> action) : DbCommandInterceptor
    {
        /// <summary>
        /// Kept in a field so that Interlocked.Exchange can take it exactly once.
        /// </summary>
        private Func<Task>? _action = action;

        public override async ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken ct = default)
        {
            // Swapping the action for null before running it means only the first reader execution
            // fires it. Later reads, and reads made while it runs, find null and skip it.
            if (Interlocked.Exchange(ref _action, null) is { } run) await run();
            return result;
        }
    }

    [Fact]
    public async Task On_PostgreSQL_a_row_claimed_by_another_dispatcher_after_the_candidate_read_is_not_claimed_again()
    {
        // Each run gets a uniquely named database on the server from VALRAVAN_TEST_POSTGRES, or on
        // the local default, so no two runs share rows.
        var connectionString = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
            ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valravan_test_storage")
        {
            Database = $"valravan_test_outbox_{Guid.NewGuid():N}",
        }.ConnectionString;
        // Builds a separate OutboxDbContext on the same database, with optional interceptors
        // attached.
        OutboxDbContext Context(params IInterceptor[] interceptors) =>
            new(new DbContextOptionsBuilder<OutboxDbContext>().UseNpgsql(connectionString).AddInterceptors(interceptors).Options);
        await using var first = Context();
        await first.Database.EnsureCreatedAsync();
        try
        {
            first.OutboxEntries.Add(new OutboxEntry { Id = Guid.NewGuid(), MessageType = "shipped", CreatedAt = DateTimeOffset.UtcNow });
            await first.SaveChangesAsync();

            // The second dispatcher reads its candidates; the first claims them before the second's update.
            IReadOnlyList<OutboxEntry> firstClaim = [];
            // Only the second context carries the interceptor. Once its claim has read the
            // candidates, the first store claims the same row through its own context, before the
            // second's update runs.
            await using var second = Context(new AfterFirstRead(async () =>
                firstClaim = await new EfCoreOutboxStore(first).ClaimBatchAsync(10, TimeSpan.FromMinutes(1), default)));
            var secondClaim = await new EfCoreOutboxStore(second).ClaimBatchAsync(10, TimeSpan.FromMinutes(1), default);

            // The row goes to the first dispatcher. The second claims nothing even though it read
            // the row as a candidate, so its update cannot rely on that earlier read.
            Assert.Single(firstClaim);
            Assert.Empty(secondClaim);
        }
        finally
        {
            // Drops the throwaway database even when an assertion failed.
            await first.Database.EnsureDeletedAsync();
        }
    }
}
