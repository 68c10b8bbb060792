using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed implementation of <see cref="IBridgeConnectionRegistry"/> using a simple set per
/// (tenant, user) under the key <c>bridge:edge:&lt;tenantId&gt;:&lt;userSub&gt;</c>, or a per-bridge set
/// under <c>bridge:edge:&lt;tenantId&gt;:&lt;userSub&gt;:&lt;bridgeId&gt;</c> when the bridge id is known.
/// </summary>
/// <remarks>
/// The sets have no TTL; a connection ref stays until <see cref="RemoveAsync"/> removes it.
/// </remarks>
public sealed class RedisBridgeConnectionRegistry : IBridgeConnectionRegistry
{
    private readonly IDatabase _db;
    private readonly ILogger<RedisBridgeConnectionRegistry> _logger;

    public RedisBridgeConnectionRegistry(IConnectionMultiplexer redis, ILogger<RedisBridgeConnectionRegistry> logger)
    {
        _db = redis.GetDatabase();
        _logger = logger;
    }

    private static RedisKey Key(string tenantId, string userSub) =>
        $"bridge:edge:{tenantId}:{userSub}";

    private static RedisKey BridgeKey(string tenantId, string userSub, string bridgeId) =>
        $"bridge:edge:{tenantId}:{userSub}:{bridgeId}";

    /// <summary>Per-bridge set when <paramref name="bridgeId"/> is known, else the legacy per-user set.</summary>
    private static RedisKey KeyFor(string tenantId, string userSub, string? bridgeId) =>
        string.IsNullOrWhiteSpace(bridgeId) ? Key(tenantId, userSub) : BridgeKey(tenantId, userSub, bridgeId);

    /// <inheritdoc />
    public async Task AddAsync(string tenantId, string userSub, string connectionRef, string? bridgeId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(userSub) ||
            string.IsNullOrWhiteSpace(connectionRef))
            return;

        // No TTL is set, so refs from connections that never call RemoveAsync remain listed.
        await _db.SetAddAsync(KeyFor(tenantId, userSub, bridgeId), connectionRef).ConfigureAwait(false);
        _logger.LogInformation("Bridge edge connection registered: tenant={Tenant} ref={Ref} bridge={Bridge}",
            tenantId, connectionRef, bridgeId ?? "(any)");
    }

    /// <inheritdoc />
    public async Task RemoveAsync(string tenantId, string userSub, string connectionRef, string? bridgeId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(userSub) ||
            string.IsNullOrWhiteSpace(connectionRef))
            return;

        // A ref added under a bridge key is only removed when the same bridge id is passed; a null
        // id here leaves per-bridge entries behind.
        await _db.SetRemoveAsync(KeyFor(tenantId, userSub, bridgeId), connectionRef).ConfigureAwait(false);

        // Also strip from the legacy shared set in case it was added there.
        if (!string.IsNullOrWhiteSpace(bridgeId))
            await _db.SetRemoveAsync(Key(tenantId, userSub), connectionRef).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetRefsAsync(string tenantId, string userSub, string? bridgeId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(userSub))
            return Array.Empty<string>();

        // The per-user set is always read, so refs registered without a bridge id show up for
        // every bridge of that user.
        var members = await _db.SetMembersAsync(Key(tenantId, userSub)).ConfigureAwait(false);
        IEnumerable<string> all = members.Select(m => m.ToString());

        if (!string.IsNullOrWhiteSpace(bridgeId))
        {
            var scoped = await _db.SetMembersAsync(BridgeKey(tenantId, userSub, bridgeId)).ConfigureAwait(false);
            all = all.Concat(scoped.Select(m => m.ToString()));
        }

        // Distinct collapses a ref present in both sets; empty members are dropped.
        return all.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
    }
}
