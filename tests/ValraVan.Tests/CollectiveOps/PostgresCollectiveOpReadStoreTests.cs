/*
 * Integration tests of the Postgres read store, run through the in-memory application rig. Each
 * test migrates the database, runs commands through a rig whose repository is given this store,
 * then reads back summaries, tenant lists and sweep candidates.
 */
using Microsoft.EntityFrameworkCore;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Infrastructure.Postgres;

namespace ValraVan.Tests.CollectiveOps;

/// <summary>Runs against the real PostgreSQL named by VALRAVAN_TEST_POSTGRES.</summary>
public class PostgresCollectiveOpReadStoreTests
{
    /// <summary>
    /// Falls back to a local default connection when the environment variable is unset.
    /// </summary>
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valravan_test";

    /// <summary>
    /// Each call creates a new context bound to Npgsql with the shared connection string.
    /// </summary>
    private sealed class Factory : IDbContextFactory<CollectiveOpsDbContext>
    {
        public CollectiveOpsDbContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<CollectiveOpsDbContext>().UseNpgsql(ConnectionString).Options);
    }

    private static async Task<PostgresCollectiveOpReadStore> StoreAsync()
    {
        var factory = new Factory();
        // The migration runs before the store is used, and the context is disposed right after it.
        await using (var db = factory.CreateDbContext()) await db.Database.MigrateAsync();
        return new PostgresCollectiveOpReadStore(factory);
    }

    [Fact]
    public async Task Application_saves_project_into_postgres_rollups_and_sweep_list()
    {
        var store = await StoreAsync();
        var rig = new CollectiveOpsRig(store);
        var tenant = rig.Scope.TenantId;
        var deadline = DateTimeOffset.UtcNow.AddDays(1);
        var id = await rig.LaunchAsync(new Goal(null, 0.5, deadline, null));
        rig.Driver.Failing.Add("b");

        // Before approval the projection shows the operation Active with 2 members and an achieved
        // fraction of 0.0.
        Assert.Equal((CollectiveOpStatus.Active, 2, 0.0), (await store.GetAsync(id)) is { } l ? (l.Status, l.Total, l.AchievedFraction) : default);

        await rig.Approve.ApproveAsync(id, ["a", "b"], rig.Scope);

        var s = await store.GetAsync(id);
        // a is applied and b fails, so one of two achieved gives 0.5, which meets the threshold.
        Assert.Equal(new CollectiveOpSummary(id, tenant, CollectiveOpStatus.GoalReached, 2, 1, 0, 1, 0.5), s);
        Assert.Contains(await store.ListAsync(tenant), x => x.OperationId == id);
        // A GoalReached operation with a deadline is still listed for sweeping; after close it
        // drops out of the list.
        Assert.Contains(new CollectiveOpSweepCandidate(id, tenant, CollectiveOpStatus.GoalReached, ElectionMode.Snapshot, true, false),
            await store.ListNeedingSweepAsync(tenant));

        await rig.Close.CloseAsync(id, "done", rig.Scope);

        Assert.Equal(CollectiveOpStatus.Closed, (await store.GetAsync(id))!.Status);
        Assert.DoesNotContain(await store.ListNeedingSweepAsync(tenant), x => x.OperationId == id);
    }

    [Fact]
    public async Task Predicate_results_mark_members_diverged_and_unknown_ops_read_as_null()
    {
        var store = await StoreAsync();
        var rig = new CollectiveOpsRig(store);
        var id = await rig.LaunchAsync(Goal.AllOf("closed"));
        rig.World.Facts["a"]["closed"] = true;

        await rig.Approve.ApproveAsync(id, ["a", "b"], rig.Scope);

        var s = await store.GetAsync(id);
        // a is achieved and b diverges, so the fraction is 0.5 but the AllOf goal is not reached.
        Assert.Equal((CollectiveOpStatus.Active, 1, 1, 0.5), (s!.Status, s.Achieved, s.Diverged, s.AchievedFraction));
        // A random id that was never written reads as null rather than throwing.
        Assert.Null(await store.GetAsync(Guid.NewGuid().ToString("n")));
    }
}
