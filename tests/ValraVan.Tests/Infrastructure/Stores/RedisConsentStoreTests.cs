/*
 * Resolves the Redis consent store through AddRedisConsentStore and checks how rules are scoped.
 * Rules for a plugin are kept per user and tenant. A tenant-source rule with no plugin applies to
 * every user of that tenant. A repeated plugin and capability replaces the earlier rule, and
 * expired rules are left out of reads.
 */
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Infrastructure.Consent;
using ValraVan.Plugin.Abstractions.Consent;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisConsentStoreTests
{
    [Fact]
    public async Task Rules_are_scoped_to_user_and_tenant_upserted_and_expire()
    {
        // The cast to RedisConsentStore checks that the registration resolves to that type.
        var store = (RedisConsentStore)new ServiceCollection().AddLogging().AddSingleton(RedisTestDb.Redis)
            .AddRedisConsentStore().BuildServiceProvider().GetRequiredService<IConsentStore>();
        var (plugin, user, tenant) = (RedisTestDb.NewId("plugin"), RedisTestDb.NewId("u"), RedisTestDb.NewId("t"));

        await store.SetRuleAsync(new ConsentRule { PluginName = plugin, Capability = "send", Level = ConsentLevel.Ask, Source = ConsentRuleSource.User }, user, tenant);
        // Same plugin, capability and user as the Ask rule, so this replaces it with Allow rather
        // than adding a second rule.
        await store.SetRuleAsync(new ConsentRule { PluginName = plugin, Capability = "send", Level = ConsentLevel.Allow, Source = ConsentRuleSource.User }, user, tenant);
        // Expired a minute ago, so reads leave it out.
        await store.SetRuleAsync(new ConsentRule { PluginName = plugin, Capability = "old", Source = ConsentRuleSource.User, ExpiresAt = DateTime.UtcNow.AddMinutes(-1) }, user, tenant);
        // No plugin and tenant source: it is written under user other, yet it is returned for
        // every user of this tenant.
        await store.SetRuleAsync(new ConsentRule { PluginName = null, Capability = "read", Source = ConsentRuleSource.Tenant }, "other", tenant);

        var rules = await store.GetRulesAsync(plugin, user, tenant);
        Assert.Equal(2, rules.Count); // tenant wildcard + the upserted user rule; the expired one is gone
        Assert.Contains(rules, r => r is { Capability: "send", Level: ConsentLevel.Allow });
        Assert.Contains(rules, r => r is { Capability: "read", Source: ConsentRuleSource.Tenant });
        Assert.Single(await store.GetRulesAsync(plugin, RedisTestDb.NewId("u"), tenant)); // other user: tenant rule only
        Assert.Empty(await store.GetRulesAsync(plugin, user, RedisTestDb.NewId("t")));
        // With no plugin only the wildcard rule matches; the user's plugin-specific rules are left
        // out.
        Assert.Single(await store.GetRulesAsync(null, user, tenant)); // no plugin: the wildcard rules alone

        // Removing by plugin, capability and user deletes one rule, the send rule, leaving only
        // the tenant wildcard.
        Assert.Equal(1, await store.RemoveRuleAsync(plugin, "send", null, user, tenant));
        Assert.Single(await store.GetRulesAsync(plugin, user, tenant));
    }
}
