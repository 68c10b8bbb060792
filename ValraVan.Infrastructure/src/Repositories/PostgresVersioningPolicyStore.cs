/*
 * Stores one JSON-serialized versioning policy per tenant and work unit, writing and reading with
 * the same SafeJson.SafeSerializerOptions so both sides use one shape. Reads fall back to a
 * default VersioningPolicyConfig when no row exists or the stored JSON decodes to null, so callers
 * never receive null. Each method opens and disposes its own context.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.SharedKernel;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// Persists versioning policies as a JSON blob, one row per (tenant, work-unit) —
/// versioning policies are configuration, not history, so a document row is the right shape.
/// </summary>
public sealed class PostgresVersioningPolicyStore : IVersioningPolicyStore
{
    private readonly IDbContextFactory<ValraVanDbContext> _factory;
    public PostgresVersioningPolicyStore(IDbContextFactory<ValraVanDbContext> factory) => _factory = factory;

    public async Task<VersioningPolicyConfig> GetAsync(string tenantId, string workUnitId, CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // AsNoTracking because the row is only read and deserialized here, never saved back.
        var e = await ctx.VersionPolicies.AsNoTracking()
            .FirstOrDefaultAsync(p => p.TenantId == tenantId && p.WorkUnitId == workUnitId, ct).ConfigureAwait(false);
        // A missing row yields a default config rather than null, so an unconfigured work unit
        // reads as the defaults.
        return e is null ? new VersioningPolicyConfig() : Deserialize(e.PolicyJson);
    }

    public async Task UpsertAsync(string tenantId, string workUnitId, VersioningPolicyConfig config, CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Unlike GetAsync this lookup is tracked, so the changes to PolicyJson and UpdatedAt on an
        // existing row are saved.
        var e = await ctx.VersionPolicies
            .FirstOrDefaultAsync(p => p.TenantId == tenantId && p.WorkUnitId == workUnitId, ct).ConfigureAwait(false);
        var json = JsonSerializer.Serialize(config, SafeJson.SafeSerializerOptions);
        // Taken from DateTime.UtcNow directly and rewritten on every upsert, including the first
        // insert.
        var now = DateTime.UtcNow;
        if (e is null)
            ctx.VersionPolicies.Add(new VersionPolicyEntity
            {
                TenantId = tenantId,
                WorkUnitId = workUnitId,
                PolicyJson = json,
                UpdatedAt = now,
            });
        else
        {
            e.PolicyJson = json;
            e.UpdatedAt = now;
        }
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string tenantId, string workUnitId, CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // ExecuteDeleteAsync removes matching rows in the database without loading them; when
        // nothing matches it deletes nothing and raises no error.
        await ctx.VersionPolicies
            .Where(p => p.TenantId == tenantId && p.WorkUnitId == workUnitId)
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<(string WorkUnitId, VersioningPolicyConfig Config)>> ListAsync(string tenantId, CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Projects only the two columns needed, so the other columns are not fetched.
        var rows = await ctx.VersionPolicies.AsNoTracking()
            .Where(p => p.TenantId == tenantId)
            .Select(p => new { p.WorkUnitId, p.PolicyJson })
            .ToListAsync(ct).ConfigureAwait(false);
        // Each row goes through Deserialize, so a stored JSON null comes back as a default config.
        return rows.Select(r => (r.WorkUnitId, Deserialize(r.PolicyJson))).ToArray();
    }

    /// <summary>
    /// Deserializing the literal JSON null returns null, which is replaced here with a default
    /// config.
    /// </summary>
    private static VersioningPolicyConfig Deserialize(string json) =>
        JsonSerializer.Deserialize<VersioningPolicyConfig>(json, SafeJson.SafeSerializerOptions) ?? new VersioningPolicyConfig();
}
