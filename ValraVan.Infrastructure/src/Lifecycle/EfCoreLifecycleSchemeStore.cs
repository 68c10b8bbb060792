/*
 * Stores lifecycle schemes as versioned JSON rows per tenant and reads them back either by exact
 * version or by highest version. The ambient-tenant members take the tenant from the context and
 * pass it to the explicit-tenant members. Reads return null when no tenant is present, while
 * saving throws. Each call opens and disposes its own DbContext from the factory, so the store
 * holds no state between calls beyond its two dependencies. Writes and reads use the same
 * camel-case serializer options, so property names round-trip.
 */
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.SharedKernel;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Lifecycle;

/// <summary>
/// EF Core implementation of <see cref="ILifecycleSchemeStore"/>. Each
/// (scheme id, version) is one row; the scheme itself is stored as
/// serialized JSON (SchemeJson). Explicit tenant arguments are used by the
/// tenant-scoped members, the ambient tenant for the others.
/// </summary>
public sealed class EfCoreLifecycleSchemeStore : ILifecycleSchemeStore, ITenantScopedLifecycleSchemeStore
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    private readonly ITenantContext _tenant;

    public EfCoreLifecycleSchemeStore(IDbContextFactory<ValraVanDbContext> dbFactory, ITenantContext tenant)
    {
        _dbFactory = dbFactory;
        _tenant = tenant;
    }

    public Task<LifecycleScheme?> GetAsync(string schemeId, int version, CancellationToken ct = default)
    {
        var tenantId = _tenant.Current?.TenantId;
        // A missing tenant gives null, just as an unknown scheme does, so callers cannot tell the
        // two cases apart.
        if (tenantId is null) return Task.FromResult<LifecycleScheme?>(null);
        return GetForTenantAsync(tenantId, schemeId, version, ct);
    }

    public Task<LifecycleScheme?> GetLatestAsync(string schemeId, CancellationToken ct = default)
    {
        var tenantId = _tenant.Current?.TenantId;
        if (tenantId is null) return Task.FromResult<LifecycleScheme?>(null);
        return GetLatestForTenantAsync(tenantId, schemeId, ct);
    }

    public Task SaveAsync(LifecycleScheme scheme, CancellationToken ct = default)
    {
        var tenantId = _tenant.Current?.TenantId
            ?? throw new InvalidOperationException("Cannot persist a lifecycle scheme without a tenant in context.");
        return SaveForTenantAsync(tenantId, scheme, ct);
    }

    public async Task<LifecycleScheme?> GetForTenantAsync(string tenantId, string schemeId, int version, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // SingleOrDefaultAsync throws if more than one row matches the tenant, scheme and version
        // together.
        var row = await db.LifecycleSchemeVersions.SingleOrDefaultAsync(
            s => s.TenantId == tenantId && s.SchemeId == schemeId && s.Version == version, ct);
        return Deserialize(row);
    }

    public async Task<LifecycleScheme?> GetLatestForTenantAsync(string tenantId, string schemeId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The highest Version wins. With stored versions 1, 2 and 5, version 5 is returned; with
        // no rows for the scheme, the result is null.
        var row = await db.LifecycleSchemeVersions
            .Where(s => s.TenantId == tenantId && s.SchemeId == schemeId)
            .OrderByDescending(s => s.Version)
            .FirstOrDefaultAsync(ct);
        return Deserialize(row);
    }

    public async Task SaveForTenantAsync(string tenantId, LifecycleScheme scheme, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var json = System.Text.Json.JsonSerializer.Serialize<LifecycleScheme>(scheme, SafeJson.CamelCase);
        // Every call adds a new row rather than updating one. The Version comes from the scheme
        // object, not from the rows already stored.
        db.LifecycleSchemeVersions.Add(new LifecycleSchemeVersionEntity
        {
            TenantId = tenantId,
            SchemeId = scheme.SchemeId,
            Version = scheme.Version,
            SchemeJson = json,
            CreatedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A null row maps straight to null without calling the serializer.
    /// </summary>
    private static LifecycleScheme? Deserialize(LifecycleSchemeVersionEntity? row)
        => row is null ? null : System.Text.Json.JsonSerializer.Deserialize<LifecycleScheme>(row.SchemeJson, SafeJson.CamelCase);
}
