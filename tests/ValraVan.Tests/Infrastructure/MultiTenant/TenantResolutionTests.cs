/*
 * Checks three pieces. TenantResolver picks a request's tenant from its claims, the X-Tenant-Id
 * header, the workspace pin and the tenant rows in SQLite. TenantIdRules decides which ids are
 * valid. JoinedWorkspaceTenant mints a workspace id into the local secret store and reuses it on
 * later starts.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Domain.Entities;
using ValraVan.Identity.Standalone;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Secrets.Local;
using ValraVan.Storage.EfCore;
using ValraVan.Tests.Storage.EfCore;

namespace ValraVan.Tests.Infrastructure.MultiTenant;

/// <summary>Per-request tenant resolution from claims, and the workspace's own minted id.</summary>
public sealed class TenantResolutionTests
{
    /// <summary>
    /// Supplies the pinned workspace tenant through RequestServices, where the resolver finds it;
    /// null means no pin.
    /// </summary>
    private sealed class Pinned(string? tenant) : IWorkspaceTenant
    {
        public string? TenantId => tenant;
    }

    [Theory]
    [InlineData("t1", null, false, null, "t1")]
    [InlineData("t1", "t2", false, null, "t1")]          // header without permission is ignored
    [InlineData("t1", "t2", true, null, "t2")]           // platform admin impersonates
    [InlineData("t1", null, false, "t2", null)]          // pinned to another workspace
    [InlineData("t1", "t2", true, "t1", "t2")]           // impersonation is exempt from the pin
    [InlineData("t3", null, false, null, null)]          // suspended
    [InlineData(null, null, false, null, null)]          // anonymous
    public async Task A_request_resolves_its_tenant_from_claims_within_the_rules(
        string? claimTenant, string? header, bool admin, string? pinned, string? expected)
    {
        using var db = new SqliteDb();
        await using (var seed = db.NewContext())
        {
            // t3 is stored suspended, so a claim naming it resolves to no tenant.
            var suspended = Tenant.Create("t3", "T3", "r", "s", "d", "u");
            suspended.Suspend();
            seed.Tenants.AddRange(Tenant.Create("t1", "T1", "r", "s", "d", "u"), Tenant.Create("t2", "T2", "r", "s", "d", "u"), suspended);
            await seed.SaveChangesAsync();
        }

        await using var ctx = db.NewContext();
        var resolver = new TenantResolver(new StandaloneIdentityProvider(new StandalonePrincipalOptions()),
            new EfCoreRepository<Tenant>(ctx), new ConfigurationBuilder().Build(), NullLogger<TenantResolver>.Instance);

        var claims = new List<Claim> { new("sub", "u1") };
        if (claimTenant is not null) claims.Add(new Claim("tenant_id", claimTenant));
        // Admin requests carry both the platform_admin role and the tenant:impersonate permission;
        // only these rows have the header honoured.
        if (admin) claims.AddRange([new Claim("role", "platform_admin"), new Claim("permission", "tenant:impersonate")]);
        var http = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(claims, claimTenant is null ? null : "test")),
            RequestServices = new ServiceCollection().AddSingleton<IWorkspaceTenant>(new Pinned(pinned)).BuildServiceProvider(),
        };
        if (header is not null) http.Request.Headers["X-Tenant-Id"] = header;

        var tenant = await resolver.ResolveAsync(http);

        Assert.Equal(expected, tenant?.TenantId);
        // IsImpersonating is expected only where an admin ends up on t2 through the header,
        // including the row pinned to t1.
        Assert.Equal(expected == "t2" && admin, http.Items.ContainsKey("IsImpersonating"));
    }

    /// <summary>
    /// Valid: a plain word, a GUID and a string with @ and dots. Refused: a parent-directory
    /// segment, a slash, a colon, a leading space and the empty string.
    /// </summary>
    [Theory]
    [InlineData("local", true)]
    [InlineData("0b5f3c1e-7d0e-4f43-9a61-2a5e2f0d9c11", true)]
    [InlineData("ops@example.org", true)]
    [InlineData("../etc", false)]
    [InlineData("a/b", false)]
    [InlineData("gfk1:abc", false)]
    [InlineData(" local", false)]
    [InlineData("", false)]
    public void Only_ids_safe_as_unescaped_storage_keys_are_valid(string id, bool valid)
        => Assert.Equal(valid, TenantIdRules.IsValid(id));

    [Fact]
    public async Task The_workspace_mints_its_id_once_and_replaces_a_stored_id_that_is_not_valid()
    {
        // Each run gets its own secrets file, so the stored id starts as the invalid value set
        // below.
        var secrets = new LocalSecretProvider(new LocalSecretStore(
            new LocalSecretOptions { FilePath = Path.Combine(Path.GetTempPath(), $"vv-mt-{Guid.NewGuid():N}.json") },
            new AesGcmSecretProtector(new byte[32])));
        // A stored id containing a slash is not valid, so the workspace must mint a new one
        // instead of using it.
        await secrets.SetSecretAsync("workspace/id", "bad/id");
        // The local function builds a new instance on each call, so equal ids across calls show
        // the id was saved through the secret store.
        JoinedWorkspaceTenant Workspace() => new(secrets, new ConfigurationBuilder().Build(), NullLogger<JoinedWorkspaceTenant>.Instance);

        var minted = Workspace().TenantId;

        // The minted id parses as a GUID.
        Assert.True(Guid.TryParse(minted, out _));
        Assert.Equal(minted, Workspace().TenantId);
        // With empty configuration, no account id is present.
        Assert.Null(Workspace().AccountId);
    }
}
