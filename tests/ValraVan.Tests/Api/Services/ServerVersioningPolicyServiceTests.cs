/*
 * Tests the versioning-policy page service over a migrated SQLite database, using the policy store
 * class named for Postgres. An invalid config is refused and not stored. A valid one is saved
 * under a trimmed work-unit id and is seen only in its own tenant. Delete then removes it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Infrastructure.Repositories;
using ValraVan.Tests.Infrastructure.Inbox;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Tests.Api.Services;

/// <summary>The versioning-policy page over the SQLite policy store.</summary>
public sealed class ServerVersioningPolicyServiceTests
{
    /// <summary>
    /// Builds a config from the first entry of each vocabulary list, so only the version scheme
    /// varies between calls.
    /// </summary>
    private static UiVersioningPolicyConfig Config(string scheme) => new(
        VersioningPolicyVocabulary.BumpSignalModes[0], VersioningPolicyVocabulary.GraduationTopologies[0],
        VersioningPolicyVocabulary.ChangelogSources[0], scheme, VersioningPolicyVocabulary.MaintenanceAcceptsModes[0], false);

    [Fact]
    public async Task A_policy_is_validated_stored_per_tenant_and_deleted()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new PostgresVersioningPolicyStore(db.Factory);
        var service = new ServerVersioningPolicyService(store, new TestIdentity("u1", "t1"), NullLogger<ServerVersioningPolicyService>.Instance);

        var refused = await service.UpsertAsync("repo-a", Config("roman"));
        Assert.False(refused.Saved);
        // The error names the offending field and value, beginning VersionScheme: 'roman'.
        Assert.StartsWith("VersionScheme: 'roman'", refused.Error);
        Assert.Empty(await service.ListAsync());

        // The spaces around the work-unit id are trimmed before storing, since the listed row
        // reads repo-a.
        Assert.True((await service.UpsertAsync(" repo-a ", Config("calver"))).Saved);
        var row = Assert.Single(await service.ListAsync());
        Assert.Equal(("repo-a", "calver"), (row.WorkUnitId, row.Config.VersionScheme));
        var other = new ServerVersioningPolicyService(store, new TestIdentity("u2", "t2"), NullLogger<ServerVersioningPolicyService>.Instance);
        Assert.Empty(await other.ListAsync());

        Assert.True((await service.DeleteAsync("repo-a")).Saved);
        Assert.Empty(await service.ListAsync());
    }
}
