using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed per-tenant publisher-key revocation list. One Set per tenant
/// (<c>bridge:publisher:revoked:{tenant}</c>) so operators can grep / audit
/// revocations with standard Redis tooling and so an incident response can
/// flush a tenant's revocation list with a single <c>DEL</c>.
///
/// A failed read is rethrown, so an unread list is never taken as nothing revoked.
/// </summary>
public sealed class RedisPublisherKeyRevocationStore : IPublisherKeyRevocationStore
{
    private readonly IDatabase _db;
    private readonly ILogger<RedisPublisherKeyRevocationStore> _logger;

    public RedisPublisherKeyRevocationStore(
        IConnectionMultiplexer redis,
        ILogger<RedisPublisherKeyRevocationStore> logger)
    {
        _db     = redis.GetDatabase();
        _logger = logger;
    }

    private static RedisKey Key(string tenantId) =>
        (RedisKey)$"bridge:publisher:revoked:{tenantId}";

    public async Task<bool> IsRevokedAsync(string tenantId, string keyId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(keyId))
            return false;
        var revoked = await GetRevokedAsync(tenantId, ct).ConfigureAwait(false);
        return revoked.Contains(keyId);
    }

    public async Task SetRevokedAsync(
        string tenantId, string keyId, bool revoked,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(keyId))
            return;
        var key = Key(tenantId);
        if (revoked)
            await _db.SetAddAsync(key, keyId).ConfigureAwait(false);
        else
            await _db.SetRemoveAsync(key, keyId).ConfigureAwait(false);

        _logger.LogWarning(
            "Publisher key '{KeyId}' {State} for tenant {Tenant}",
            keyId, revoked ? "REVOKED" : "restored", tenantId);
    }

    public async Task<IReadOnlySet<string>> GetRevokedAsync(
        string tenantId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            return new HashSet<string>();

        try
        {
            var members = await _db.SetMembersAsync(Key(tenantId)).ConfigureAwait(false);
            return members
                .Select(m => m.ToString())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Publisher-key revocation read failed for {Tenant}", tenantId);
            throw;
        }
    }
}
