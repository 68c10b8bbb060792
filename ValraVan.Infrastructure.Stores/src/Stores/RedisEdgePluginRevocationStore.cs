/*
 * Keeps, per tenant, a Redis set of revoked edge plugin names: SetRevokedAsync adds or removes a
 * name, and GetRevokedAsync returns the names in a set that looks them up without regard to case.
 * A failed read is logged and then thrown again, unlike the disabled-plugin read, which falls back
 * to an empty set.
 */
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed implementation of <see cref="IEdgePluginRevocationStore"/> using a per-tenant
/// SET named <c>bridge:plugin:revoked:&lt;tenantId&gt;</c>. Membership = plugin is REVOKED;
/// absence = not revoked.
/// </summary>
public sealed class RedisEdgePluginRevocationStore : IEdgePluginRevocationStore
{
    private readonly IDatabase _db;
    private readonly ILogger<RedisEdgePluginRevocationStore> _logger;

    public RedisEdgePluginRevocationStore(IConnectionMultiplexer redis, ILogger<RedisEdgePluginRevocationStore> logger)
    {
        _db = redis.GetDatabase();
        _logger = logger;
    }

    private static RedisKey Key(string tenantId) => $"bridge:plugin:revoked:{tenantId}";

    /// <inheritdoc />
    public async Task SetRevokedAsync(string tenantId, string plugin, bool revoked, CancellationToken ct = default)
    {
        // A blank tenant or plugin name is ignored without error or log.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(plugin))
            return;

        var key = Key(tenantId);
        if (revoked)
        {
            // Adding a name that is already a member changes nothing, so revoking twice is
            // harmless.
            await _db.SetAddAsync(key, plugin).ConfigureAwait(false);
        }
        else
        {
            await _db.SetRemoveAsync(key, plugin).ConfigureAwait(false);
        }

        // Both revoking and un-revoking are logged at warning level.
        _logger.LogWarning("Edge plugin '{Plugin}' {State} for tenant {Tenant}",
            plugin, revoked ? "REVOKED" : "un-revoked", tenantId);
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<string>> GetRevokedAsync(string tenantId, CancellationToken ct = default)
    {
        // A blank tenant yields an empty set instead of an error, and no Redis call is made.
        if (string.IsNullOrWhiteSpace(tenantId))
            return new HashSet<string>();

        try
        {
            // A read failure is rethrown, so an unread set is never taken as nothing revoked.
            var members = await _db.SetMembersAsync(Key(tenantId)).ConfigureAwait(false);
            // Empty members are dropped, and names differing only in case collapse into one entry,
            // since the set compares ignoring case.
            return members
                .Select(m => m.ToString())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Edge-plugin revoked-set read failed for {Tenant}", tenantId);
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }
}
