/*
 * Runs PluginConfigurationService over the Redis configuration store that
 * UseRedisConfigurationStore registers. It checks that per-tenant plugin settings stay apart when
 * one tenant id is another's id plus a colon suffix.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Configuration;
using ValraVan.Configuration.Abstractions;
using ValraVan.Configuration.Redis.Extensions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host.Configuration;

namespace ValraVan.Tests.Plugins.Host;

/// <summary>Plugin settings per scope over the real Redis configuration store on 127.0.0.1:6379.</summary>
public class PluginConfigurationServiceTests
{
    [Fact]
    public async Task A_tenant_does_not_list_the_settings_of_a_tenant_whose_id_extends_its_own()
    {
        var services = new ServiceCollection();
        new ValraVanConfigurationBuilder(services, new ConfigurationBuilder().Build(), new ConfigurationBuilder())
            .UseRedisConfigurationStore(o =>
            {
                o.ConnectionString = "127.0.0.1:6379";
                // A new GUID prefix gives each run its own key space on the shared Redis server.
                o.KeyPrefix = "t" + Guid.NewGuid().ToString("N");
            });
        var store = services.BuildServiceProvider().GetRequiredService<IConfigurationStore>();
        var config = new PluginConfigurationService(store);

        // The longer tenant id is written first, so a lookup for the shorter id that matched keys
        // by prefix would pick up its value.
        await config.SetAsync("shop", "ApiKey", "eu-key", Tenant("acme:eu"));
        await config.SetAsync("shop", "ApiKey", "acme-key", Tenant("acme"));

        Assert.Equal(new Dictionary<string, string> { ["ApiKey"] = "acme-key" },
            await config.GetAllAsync("shop", Tenant("acme")));
        Assert.Equal("eu-key", await config.GetAsync("shop", "ApiKey", Tenant("acme:eu")));
        // Deletes every key the store lists with no filter, so this run's settings do not stay in
        // Redis.
        foreach (var key in await store.ListKeysAsync(null)) await store.DeleteAsync(key);
    }

    // Tenant scope: no user id, so reads and writes use the tenant's keys.
    private static ScopeContext Tenant(string id) => new() { TenantId = id, UserId = null! };
}
