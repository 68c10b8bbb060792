namespace ValraVan.Infrastructure.Stores;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Application.Abstractions;
using ValraVan.Infrastructure.MultiTenant;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

/// <summary>
/// Redis implementation of the focus coherence storage contract.
/// Backed by the shared connection multiplexer; this store does not create its own ConnectionMultiplexer.
/// </summary>
public class RedisFocusCoherenceStore : IFocusCoherenceStore
{
    private readonly IDatabase _db;
    private readonly ITenantContext? _tenantContext;
    private readonly string? _hostTenantId;

    // Focus object lifetime: 30 days.
    private static readonly TimeSpan FocusTtl = TimeSpan.FromDays(30);

    // tenantContext is optional; without it the configured host tenant id scopes the
    // owned set and index keys.
    public RedisFocusCoherenceStore(IConnectionMultiplexer redis, IOptions<TenantHostingOptions> hostOptions, ITenantContext? tenantContext = null)
    {
        ArgumentNullException.ThrowIfNull(redis);
        ArgumentNullException.ThrowIfNull(hostOptions);
        _db = redis.GetDatabase();
        _tenantContext = tenantContext;
        var configured = hostOptions.Value.Id;
        _hostTenantId = string.IsNullOrEmpty(configured) ? null : configured;
    }

    /// <summary>
    /// The ambient tenant wins over the configured host tenant; with neither set, every ownership
    /// check fails closed.
    /// </summary>
    private string? CurrentTenant() => _tenantContext?.Current?.TenantId ?? _hostTenantId;

    private async Task<bool> OwnsFocusAsync(string focusKey)
    {
        var tenant = CurrentTenant();
        if (tenant is null) return false; // fail closed

        // Either the owned set or the index admits a focus; RemoveFromFocusIndexAsync shrinks only
        // the index, so owned-set membership alone keeps access.
        var owned = await _db.SetContainsAsync(FocusKeys.TenantOwned(tenant), focusKey);
        if (owned) return true;

        // Fall back to the tenant's index, which also admits focuses not in the owned set.
        return await _db.SetContainsAsync(FocusKeys.TenantIndex(tenant), focusKey);
    }

    public async Task<string?> GetFocusJsonAsync(string focusKey, CancellationToken ct = default)
    {
        if (!await OwnsFocusAsync(focusKey)) return null;

        var value = await _db.StringGetAsync(FocusKeys.Focus(focusKey));
        return value.IsNullOrEmpty ? null : value!.ToString();
    }

    public async Task SetFocusJsonAsync(string focusKey, string json, CancellationToken ct = default)
    {
        var tenant = CurrentTenant();
        if (tenant is null) return; // no tenant to own it under

        // An owner overwrites unconditionally and renews the 30-day lifetime.
        if (await OwnsFocusAsync(focusKey))
        {
            await _db.StringSetAsync(FocusKeys.Focus(focusKey), json, FocusTtl);
            return;
        }

        // A non-owner must not overwrite an existing focus; a new focus is owned by the
        // tenant that creates it.
        if (await _db.StringSetAsync(FocusKeys.Focus(focusKey), json, FocusTtl, When.NotExists))
        {
            await _db.SetAddAsync(FocusKeys.TenantOwned(tenant), focusKey);
        }
    }

    public async Task AddToFocusIndexAsync(string focusKey, CancellationToken ct = default)
    {
        var tenant = CurrentTenant();
        if (tenant is null) return; // no tenant to own it under

        // An existing focus can only be indexed by a tenant that already owns it.
        if (!await OwnsFocusAsync(focusKey)
            && await _db.KeyExistsAsync(FocusKeys.Focus(focusKey))) return;

        // The owned set is added before the index so that an ownership check made between the two
        // writes already finds the focus.
        await _db.SetAddAsync(FocusKeys.TenantOwned(tenant), focusKey);
        await _db.SetAddAsync(FocusKeys.TenantIndex(tenant), focusKey);
    }

    public async Task RemoveFromFocusIndexAsync(string focusKey, CancellationToken ct = default)
    {
        // Only the current tenant's index shrinks; owned-set membership is kept.
        var tenant = CurrentTenant();
        if (tenant is null) return;

        await _db.SetRemoveAsync(FocusKeys.TenantIndex(tenant), focusKey);
    }

    public async Task<IReadOnlyList<string>> GetAllFocusKeysAsync(CancellationToken ct = default)
    {
        var tenant = CurrentTenant();
        if (tenant is null) return Array.Empty<string>();

        var members = await _db.SetMembersAsync(FocusKeys.TenantIndex(tenant));
        return members.Select(static m => m.ToString()).ToList();
    }

    public async Task<IReadOnlyList<string>> GetAllOwnedFocusKeysAsync(CancellationToken ct = default)
    {
        var tenant = CurrentTenant();
        if (tenant is null) return Array.Empty<string>();

        var members = await _db.SetMembersAsync(FocusKeys.TenantOwned(tenant));
        return members.Select(static m => m.ToString()).ToList();
    }

    public async Task<IReadOnlyDictionary<string, string?>> GetMultipleFocusJsonAsync(
        IReadOnlyList<string> focusKeys, CancellationToken ct = default)
    {
        if (focusKeys.Count == 0)
            return new Dictionary<string, string?>(0);

        var result = new Dictionary<string, string?>(focusKeys.Count);
        // Every requested key appears in the result, with null for keys the tenant does not own or
        // whose JSON is missing or empty.
        for (var i = 0; i < focusKeys.Count; i++)
            result[focusKeys[i]] = null;

        // Fail closed outside a tenant context: nothing is owned without a current tenant.
        var tenant = CurrentTenant();
        if (tenant is null)
            return result;

        var values = focusKeys.Select(static k => (RedisValue)k).ToArray();

        // Two membership sets, one query each; membership in either admits the key
        // (same semantics as OwnsFocusAsync, but batched).
        var inOwned   = await _db.SetContainsAsync(FocusKeys.TenantOwned(tenant), values);
        var inIndex   = await _db.SetContainsAsync(FocusKeys.TenantIndex(tenant), values);

        var ownedKeys = new List<string>(focusKeys.Count);
        for (var i = 0; i < focusKeys.Count; i++)
            if (inOwned[i] || inIndex[i]) ownedKeys.Add(focusKeys[i]);

        if (ownedKeys.Count == 0)
            return result;

        var redisKeys = new RedisKey[ownedKeys.Count];
        for (var i = 0; i < ownedKeys.Count; i++)
            redisKeys[i] = FocusKeys.Focus(ownedKeys[i]);

        // The multi-get returns values in the same order as redisKeys, so index i maps back to
        // ownedKeys[i].
        var jsonValues = await _db.StringGetAsync(redisKeys);
        for (var i = 0; i < ownedKeys.Count; i++)
            result[ownedKeys[i]] = jsonValues[i].IsNullOrEmpty ? null : jsonValues[i].ToString();

        return result;
    }

    public async Task<string?> GetStashJsonAsync(string focusKey, CancellationToken ct = default)
    {
        // The stash is gated by ownership of the focus key, not by any ownership of the stash key
        // itself.
        if (!await OwnsFocusAsync(focusKey)) return null;

        var value = await _db.StringGetAsync(FocusKeys.Stash(focusKey));
        return value.IsNullOrEmpty ? null : value!.ToString();
    }
}
