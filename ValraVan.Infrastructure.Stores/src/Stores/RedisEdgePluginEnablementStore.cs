/*
 * Tracks, per tenant, which edge plugins are switched off by keeping their names in a Redis set,
 * so a plugin counts as enabled unless its name is in that set. IsEnabledAsync reads the whole set
 * through GetDisabledAsync and checks membership without regard to case. A failed read is logged
 * and treated as an empty set, so every plugin then reads as enabled.
 */
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed implementation of <see cref="IEdgePluginEnablementStore"/> using a per-tenant
/// SET named <c>bridge:plugin:disabled:&lt;tenantId&gt;</c>. Membership = plugin is DISABLED;
/// absence = enabled.
/// </summary>
public sealed class RedisEdgePluginEnablementStore : IEdgePluginEnablementStore
{
    private readonly IDatabase _db;
    private readonly ILogger<RedisEdgePluginEnablementStore> _logger;

    public RedisEdgePluginEnablementStore(IConnectionMultiplexer redis, ILogger<RedisEdgePluginEnablementStore> logger)
    {
        _db = redis.GetDatabase();
        _logger = logger;
    }

    private static RedisKey Key(string tenantId) => $"bridge:plugin:disabled:{tenantId}";

    /// <inheritdoc />
    public async Task<bool> IsEnabledAsync(string tenantId, string plugin, CancellationToken ct = default)
    {
        // A blank tenant or plugin name is reported as enabled, not rejected.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(plugin))
            return true;

        var disabled = await GetDisabledAsync(tenantId, ct).ConfigureAwait(false);
        // The returned set uses an OrdinalIgnoreCase comparer, so "Foo" matches a stored "foo".
        return !disabled.Contains(plugin);
    }

    /// <inheritdoc />
    public async Task SetEnabledAsync(string tenantId, string plugin, bool enabled, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(plugin))
            return;

        var key = Key(tenantId);
        if (enabled)
        {
            // Redis compares set members exactly, so enabling removes only a member spelled with
            // the same casing as the one that was disabled.
            await _db.SetRemoveAsync(key, plugin).ConfigureAwait(false);
        }
        else
        {
            // Adding a name that is already a member changes nothing, so disabling twice is
            // harmless.
            await _db.SetAddAsync(key, plugin).ConfigureAwait(false);
        }

        _logger.LogInformation("Edge plugin '{Plugin}' {State} for tenant {Tenant}",
            plugin, enabled ? "ENABLED" : "DISABLED", tenantId);
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<string>> GetDisabledAsync(string tenantId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            return new HashSet<string>();

        try
        {
            var members = await _db.SetMembersAsync(Key(tenantId)).ConfigureAwait(false);
            return members
                .Select(m => m.ToString())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // An empty set here means every plugin reads as enabled while Redis can't be read.
            _logger.LogWarning(ex, "Edge-plugin disabled-set read failed for {Tenant} — treating as none disabled", tenantId);
            return new HashSet<string>();
        }
    }
}
