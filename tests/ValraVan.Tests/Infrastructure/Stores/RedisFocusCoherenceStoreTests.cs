/*
 * Builds RedisFocusCoherenceStore instances for different tenants over one Redis database. It
 * checks that a focus key belongs to the first tenant that writes it: other tenants can neither
 * overwrite, read, batch-read nor index it. Removing a key from the index leaves ownership and the
 * stored JSON in place.
 */
using Microsoft.Extensions.Options;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Domain.Entities;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Infrastructure.Stores;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisFocusCoherenceStoreTests
{
    /// <summary>
    /// A tenant context that reports a tenant created from the given id.
    /// </summary>
    private sealed class FixedTenant(string id) : ITenantContext
    {
        public Tenant? Current { get; private set; } = Tenant.Create(id, id, "r", "s", "d", "role");
        public void SetCurrent(Tenant tenant) => Current = tenant;
    }

    /// <summary>
    /// A null tenant leaves the context out, so ownership falls to hostTenant from
    /// TenantHostingOptions.
    /// </summary>
    private static RedisFocusCoherenceStore Store(string? tenant, string? hostTenant = null) =>
        new(RedisTestDb.Redis, Options.Create(new TenantHostingOptions { Id = hostTenant }),
            tenant is null ? null : new FixedTenant(tenant));

    [Fact]
    public async Task A_focus_belongs_to_the_tenant_that_created_it()
    {
        var (a, b, focus) = (RedisTestDb.NewId("ta"), RedisTestDb.NewId("tb"), RedisTestDb.NewId("focus"));
        var storeA = Store(a);
        var storeB = Store(b);

        await storeA.SetFocusJsonAsync(focus, "{\"v\":1}");
        await storeA.AddToFocusIndexAsync(focus);
        await storeB.SetFocusJsonAsync(focus, "{\"v\":2}"); // not the owner: no overwrite
        await storeB.AddToFocusIndexAsync(focus);           // nor index it

        Assert.Equal("{\"v\":1}", await storeA.GetFocusJsonAsync(focus));
        Assert.Null(await storeB.GetFocusJsonAsync(focus));
        // For a key it does not own, the batch read returns a null entry for that key.
        Assert.Null((await storeB.GetMultipleFocusJsonAsync([focus]))[focus]);
        Assert.Empty(await storeB.GetAllFocusKeysAsync());
        Assert.Equal([focus], await storeA.GetAllFocusKeysAsync());

        await storeA.RemoveFromFocusIndexAsync(focus); // index shrinks, ownership stays
        Assert.Empty(await storeA.GetAllFocusKeysAsync());
        // The batch read still returns the JSON after the key left the index, so reads follow
        // ownership, not the index.
        Assert.Equal("{\"v\":1}", (await storeA.GetMultipleFocusJsonAsync([focus]))[focus]);

        // Without an ambient tenant the configured host tenant owns; with neither, access fails closed.
        var host = Store(null, a);
        Assert.Equal("{\"v\":1}", await host.GetFocusJsonAsync(focus));
        var none = Store(null);
        Assert.Null(await none.GetFocusJsonAsync(focus));
        // A write with no tenant and no host tenant leaves no key owned.
        await none.SetFocusJsonAsync(RedisTestDb.NewId("focus"), "{}");
        Assert.Empty(await none.GetAllOwnedFocusKeysAsync());
    }
}
