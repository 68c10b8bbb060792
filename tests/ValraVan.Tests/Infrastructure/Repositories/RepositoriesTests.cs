/*
 * Runs two EF Core stores against migrated SQLite. The heartbeat triage settings store keeps one
 * JSON document that each save replaces and delete clears. The version ledger repository records a
 * bump claim once and refuses a repeat with BumpAlreadyClaimedException.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Infrastructure.Repositories;
using ValraVan.Storage.EfCore;
using ValraVan.Tests.Infrastructure.Inbox;

namespace ValraVan.Tests.Infrastructure.Repositories;

/// <summary>EF Core repositories and stores on 075's migrated SQLite schema.</summary>
public sealed class RepositoriesTests
{
    [Fact]
    public async Task Heartbeat_triage_settings_keep_one_row_that_saves_over_and_deletes()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new EfCoreHeartbeatTriageSettingsStore(db.Factory);

        await store.SaveAsync("""{"enabled":true}""", "alice");
        // The second save replaces the first, so the read returns the later JSON regardless of who
        // saved it.
        await store.SaveAsync("""{"enabled":false}""", "bob");
        Assert.Equal("""{"enabled":false}""", await store.GetAsync());

        await store.DeleteAsync();
        Assert.Null(await store.GetAsync());
    }

    [Fact]
    public async Task A_version_bump_is_claimed_once()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        await using var events = await db.Factory.CreateDbContextAsync();
        // The event store runs on its own context from the same factory as the repository.
        var repo = new EfCoreVersionLedgerRepository(db.Factory, new EfCoreEventStore(events), db.ErrorDetector,
            NullLogger<EfCoreVersionLedgerRepository>.Instance);
        var item = Guid.NewGuid();

        Assert.False(await repo.IsBumpClaimedAsync("L1", "main", item, "r1", "c1", "github.push"));
        // Claim takes the tenant first; the check identifies a bump by the other six values alone.
        await repo.ClaimBumpAsync("t1", "L1", "main", item, "r1", "c1", "github.push");

        Assert.True(await repo.IsBumpClaimedAsync("L1", "main", item, "r1", "c1", "github.push"));
        // Repeating the claim with the same values throws instead of recording it twice.
        await Assert.ThrowsAsync<BumpAlreadyClaimedException>(
            () => repo.ClaimBumpAsync("t1", "L1", "main", item, "r1", "c1", "github.push"));
    }
}
