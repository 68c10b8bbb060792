/*
 * Persists saga definitions keyed by tenant, saga id and version, keeping the raw JSON alongside
 * the name and description. Each method opens its own short-lived context from the factory, so
 * calls share no tracked state. UpsertAsync inserts or overwrites one version. GetAsync fetches an
 * exact version or the latest one. ListAsync returns all of a tenant's definitions in
 * id-then-version order.
 */
using ValraVan.Application.Interfaces;
using ValraVan.Application.Plugins;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// Postgres-backed saga-definition store, backing <see cref="ISagaDefinitionStore"/>. Stores the
/// raw saga JSON plus identifying columns in the shared <see cref="SagaDefinitionEntity"/>
/// table, so a definition registered through the API survives a restart and is visible to
/// every node.
/// </summary>
public sealed class PostgresSagaDefinitionStore : ISagaDefinitionStore
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    private readonly TimeProvider _clock;

    public PostgresSagaDefinitionStore(
        IDbContextFactory<ValraVanDbContext> dbFactory,
        TimeProvider? clock = null)
    {
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        // Falls back to the system clock when none is injected; it is only read to stamp
        // CreatedAtUtc on insert.
        _clock = clock ?? TimeProvider.System;
    }

    public async Task UpsertAsync(SagaDefinitionRecord definition, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Looks up the exact (tenant, saga, version) triple as a tracked entity, so the edits made
        // to it below are written by SaveChangesAsync.
        var existing = await ctx.SagaDefinitions.FirstOrDefaultAsync(
            s => s.TenantId == definition.TenantId && s.SagaId == definition.SagaId && s.Version == definition.Version,
            ct).ConfigureAwait(false);

        if (existing is null)
        {
            // A version not seen before becomes a new row stamped with the current UTC time from
            // the clock.
            ctx.SagaDefinitions.Add(new SagaDefinitionEntity
            {
                TenantId = definition.TenantId,
                SagaId = definition.SagaId,
                Version = definition.Version,
                Name = definition.Name,
                Description = definition.Description,
                Json = definition.Json,
                CreatedAtUtc = _clock.GetUtcNow().UtcDateTime
            });
        }
        else
        {
            // CreatedAtUtc is left untouched on update, so it keeps the time the version was first
            // stored.
            existing.Name = definition.Name;
            existing.Description = definition.Description;
            existing.Json = definition.Json;
        }

        // Writes either the new row or the changed fields in a single save.
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SagaDefinitionRecord>> ListAsync(string tenantId, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Sorted by SagaId then Version ascending, for example saga "a" v1, "a" v2, then "b" v1; a
        // tenant with no rows yields an empty list.
        var items = await ctx.SagaDefinitions
            .Where(s => s.TenantId == tenantId)
            .OrderBy(s => s.SagaId).ThenBy(s => s.Version)
            .ToListAsync(ct).ConfigureAwait(false);
        return items.Select(Map).ToList();
    }

    public async Task<SagaDefinitionRecord?> GetAsync(string tenantId, string sagaId, int? version = null, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var q = ctx.SagaDefinitions.Where(s => s.TenantId == tenantId && s.SagaId == sagaId);
        // With a version the match is exact; without one, the descending order makes
        // FirstOrDefault pick the highest, so stored versions 1, 2 and 3 give 3.
        if (version is int v)
            q = q.Where(s => s.Version == v);
        else
            q = q.OrderByDescending(s => s.Version);
        var e = await q.FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // Null when the saga, or the requested version of it, is not stored.
        return e is null ? null : Map(e);
    }

    private static SagaDefinitionRecord Map(SagaDefinitionEntity e) =>
        new(e.TenantId, e.SagaId, e.Version, e.Name, e.Description, e.Json);
}
