/*
 * Keeps bridge registry entries as JSON in one Redis hash per tenant and user, with the bridge id
 * as the hash field. UpsertAsync reads any stored entry first and merges it with the new one, so
 * the enrolment time and display name carry over between writes. ListAsync and GetAsync pass every
 * stored value through TryParse and drop values that don't parse. Redis or serialization failures
 * are logged as warnings and swallowed: an upsert then writes nothing, a list returns empty and a
 * get returns null.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed implementation of <see cref="IBridgeRegistry"/> using a per-(tenant, user) hash:
/// key <c>bridge:registry:&lt;tenantId&gt;:&lt;userSub&gt;</c>, field = bridgeId, value = JSON-serialized
/// <see cref="BridgeRegistryEntry"/>.
/// </summary>
public sealed class RedisBridgeRegistry : IBridgeRegistry
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and the same options serve
    /// both writing and reading, so stored JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IDatabase _db;
    private readonly ILogger<RedisBridgeRegistry> _logger;

    public RedisBridgeRegistry(IConnectionMultiplexer redis, ILogger<RedisBridgeRegistry> logger)
    {
        _db = redis.GetDatabase();
        _logger = logger;
    }

    /// <summary>
    /// Tenant and user are both in the key, so bridges of different users never share a hash.
    /// </summary>
    private static RedisKey Key(string tenantId, string userSub) => $"bridge:registry:{tenantId}:{userSub}";

    /// <inheritdoc />
    public async Task UpsertAsync(BridgeRegistryEntry entry, CancellationToken ct = default)
    {
        // An entry missing any of the three ids can't form a key and field, so it is dropped
        // without a log.
        if (string.IsNullOrWhiteSpace(entry.TenantId) ||
            string.IsNullOrWhiteSpace(entry.UserSub) ||
            string.IsNullOrWhiteSpace(entry.BridgeId))
            return;

        // The catch covers the read, the merge, serialization and the write, so callers never see
        // an exception from an upsert.
        try
        {
            var key = Key(entry.TenantId, entry.UserSub);

            // Preserve the original enrolment time / display name across repeated Upserts:
            // take those from the existing registry entry when it has them.
            var existing = await _db.HashGetAsync(key, entry.BridgeId).ConfigureAwait(false);
            var enrolledAt = entry.EnrolledAtUnix;
            var displayName = entry.DisplayName;
            if (existing.HasValue && TryParse((string)existing!, out var prior))
            {
                // A stored enrolment time above zero always wins: stored 1000 and new 2000 keeps
                // 1000, while stored 0 lets 2000 through.
                if (prior.EnrolledAtUnix > 0) enrolledAt = prior.EnrolledAtUnix;
                // A non-empty new display name replaces the stored one; an empty or null new name
                // keeps the stored one.
                if (string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(prior.DisplayName))
                    displayName = prior.DisplayName;
            }

            // Only those two fields are merged; every other field comes from the new entry and
            // overwrites what was stored.
            var merged = entry with { EnrolledAtUnix = enrolledAt, DisplayName = displayName };
            var json = JsonSerializer.Serialize(merged, Json);
            await _db.HashSetAsync(key, entry.BridgeId, json).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bridge registry upsert failed for {Bridge} (tenant {Tenant})",
                entry.BridgeId, entry.TenantId);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BridgeRegistryEntry>> ListAsync(string tenantId, string userSub, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(userSub))
            return Array.Empty<BridgeRegistryEntry>();

        try
        {
            var all = await _db.HashGetAllAsync(Key(tenantId, userSub)).ConfigureAwait(false);
            var list = new List<BridgeRegistryEntry>(all.Length);
            foreach (var kv in all)
            {
                // A value that fails to parse is skipped rather than failing the whole list, so
                // the list can be shorter than the hash.
                if (TryParse(kv.Value!, out var e)) list.Add(e);
            }
            return list;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bridge registry list failed (tenant {Tenant})", tenantId);
            return Array.Empty<BridgeRegistryEntry>();
        }
    }

    /// <inheritdoc />
    public async Task<BridgeRegistryEntry?> GetAsync(string tenantId, string userSub, string bridgeId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(userSub) || string.IsNullOrWhiteSpace(bridgeId))
            return null;

        try
        {
            var value = await _db.HashGetAsync(Key(tenantId, userSub), bridgeId).ConfigureAwait(false);
            // A missing field and an unparsable value both give null, so callers can't tell them
            // apart.
            return value.HasValue && TryParse(value!, out var e) ? e : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bridge registry get failed for {Bridge} (tenant {Tenant})", bridgeId, tenantId);
            return null;
        }
    }

    /// <summary>
    /// Any exception and a JSON literal null both return false, and entry is then null, so callers
    /// must check the result before using it.
    /// </summary>
    private static bool TryParse(string json, out BridgeRegistryEntry entry)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<BridgeRegistryEntry>(json, Json);
            if (parsed is not null)
            {
                entry = parsed;
                return true;
            }
        }
        catch
        {
            // fall through
        }

        entry = null!;
        return false;
    }
}
