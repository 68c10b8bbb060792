/*
 * Stores workflow definitions as append-only versioned rows per tenant and key, with the
 * definition held as JSON. Each method creates and disposes its own context from the factory, so
 * calls share no tracked state. Adding a version reads the current highest version and writes the
 * next one, and a retired flag on the newest row hides the whole key from the read methods.
 */
using System.Text.Json;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <inheritdoc cref="IWorkflowDefinitionStore"/>
public sealed class PostgresWorkflowDefinitionStore : IWorkflowDefinitionStore
{
    /// <summary>
    /// A fresh context per call keeps this store independent of any caller's unit of work.
    /// </summary>
    private readonly IDbContextFactory<WorkflowDbContext> _dbFactory;

    public PostgresWorkflowDefinitionStore(IDbContextFactory<WorkflowDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<int> AppendVersionAsync(
        string tenantId,
        WorkflowDefinition definition,
        bool retired = false,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentNullException.ThrowIfNull(definition);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Casting to int? makes MaxAsync return null when the key has no rows, which becomes 0, so
        // the first version is 1; with versions 1 and 2 present, the new one is 3.
        var lastVersion = await db.ProcessDefinitions
            .Where(r => r.TenantId == tenantId && r.Key == definition.Key)
            .Select(r => (int?)r.Version)
            .MaxAsync(ct)
            .ConfigureAwait(false) ?? 0;

        var version = lastVersion + 1;
        // Retiring is done by appending a new row with retired set, not by changing an existing
        // row.
        db.ProcessDefinitions.Add(new WorkflowDefinitionRow
        {
            TenantId = tenantId,
            Key = definition.Key,
            Version = version,
            Retired = retired,
            DefinitionJson = JsonSerializer.Serialize(definition, WorkflowSerialization.Options),
            CreatedAt = DateTime.UtcNow,
        });

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return version;
    }

    public async Task<bool> AnyVersionAsync(string tenantId, string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.ProcessDefinitions
            .AnyAsync(r => r.TenantId == tenantId && r.Key == key, ct)
            .ConfigureAwait(false);
    }

    public async Task<WorkflowDefinitionVersion?> GetLatestAsync(string tenantId, string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.ProcessDefinitions
            .Where(r => r.TenantId == tenantId && r.Key == key)
            .OrderByDescending(r => r.Version)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Only the newest version counts: if v3 is retired, null is returned even when v2 is not
        // retired.
        return row is { Retired: false } ? Map(row) : null;
    }

    public async Task<IReadOnlyList<WorkflowDefinitionVersion>> GetActiveAsync(string tenantId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // All of the tenant's versions are loaded, and the per-key selection below runs in memory.
        var rows = await db.ProcessDefinitions
            .Where(r => r.TenantId == tenantId)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Keys are grouped by ordinal comparison, so keys that differ only in case stay separate;
        // for key "a" with v1 and retired v2, nothing is returned for "a".
        return rows
            .GroupBy(r => r.Key, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(r => r.Version).First())
            .Where(r => !r.Retired)
            .Select(Map)
            .ToList();
    }

    private static WorkflowDefinitionVersion Map(WorkflowDefinitionRow row)
    {
        // JSON null deserializes to null rather than throwing, so it is reported as an unparseable
        // definition.
        var definition = JsonSerializer.Deserialize<WorkflowDefinition>(row.DefinitionJson, WorkflowSerialization.Options)
            ?? throw new InvalidOperationException(
                $"process_definition row (tenant '{row.TenantId}', key '{row.Key}', v{row.Version}) has unparseable definition_json.");

        return new WorkflowDefinitionVersion(definition, row.Version, row.Retired, row.CreatedAt);
    }
}
