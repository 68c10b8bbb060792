/*
 * Stores and reads tool definitions in the database through EF Core, copying fields between
 * ToolDefinitionRecord and ToolDefinitionEntity. Every method opens its own context from the
 * factory and disposes it on return, so the store holds no shared state and its calls may come in
 * any order. Reads use no-tracking queries and map rows back through ToRecord, while usage counts
 * are bumped with a set-based update that never loads the row.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// EF Core backed tool definitions store. A tool is a named, reusable
/// prompt-action composition — the pipeline JSON is
/// opaque data here.
/// </summary>
public class EfCoreToolDefinitionStore : IToolDefinitionStore
{
    private readonly IDbContextFactory<ValraVanDbContext> _factory;

    public EfCoreToolDefinitionStore(IDbContextFactory<ValraVanDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<string> CreateAsync(ToolDefinitionRecord record, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A default CreatedAt or UpdatedAt on the record is replaced with the current UTC time, so
        // callers may leave both timestamps unset.
        var entity = new ToolDefinitionEntity
        {
            Id = record.Id,
            Name = record.Name,
            Description = record.Description,
            PipelineJson = record.PipelineJson,
            InputSchemaJson = record.InputSchemaJson,
            OutputSchemaJson = record.OutputSchemaJson,
            Example = record.Example,
            Category = record.Category,
            Enabled = record.Enabled,
            UsageCount = record.UsageCount,
            CreatedAt = record.CreatedAt == default ? DateTime.UtcNow : record.CreatedAt,
            UpdatedAt = record.UpdatedAt == default ? DateTime.UtcNow : record.UpdatedAt
        };
        db.ToolDefinitions.Add(entity);
        await db.SaveChangesAsync(ct);
        return entity.Id;
    }

    public async Task<ToolDefinitionRecord?> FindByNameAsync(string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Name matching is exact and the query has no ordering, so if several rows share a name,
        // which one comes back is up to the database.
        var entity = await db.ToolDefinitions.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Name == name, ct);
        return entity is null ? null : ToRecord(entity);
    }

    public async Task<IReadOnlyList<ToolDefinitionRecord>> ListAsync(
        string? category = null, int limit = 10, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var query = db.ToolDefinitions.AsNoTracking().AsQueryable();
        // A null, empty or whitespace category means no filter, so all categories are listed.
        if (!string.IsNullOrWhiteSpace(category))
            query = query.Where(t => t.Category == category);
        // Most-used tools come first, and ties go to the newer one; with the default limit of 10,
        // at most ten records are returned.
        var entities = await query.OrderByDescending(t => t.UsageCount)
            .ThenByDescending(t => t.CreatedAt)
            .Take(limit)
            .ToListAsync(ct);
        return entities.ConvertAll(ToRecord);
    }

    public async Task IncrementUsageAsync(string toolId, CancellationToken ct = default)
    {
        // If no row has this toolId, the update touches zero rows; the returned count is ignored,
        // so nothing signals the miss.
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Atomic read-modify-write, so concurrent bumps don't lose updates.
        await db.ToolDefinitions
            .Where(t => t.Id == toolId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.UsageCount, t => t.UsageCount + 1)
                .SetProperty(t => t.LastUsedAt, DateTime.UtcNow),
                ct);
    }

    private static ToolDefinitionRecord ToRecord(ToolDefinitionEntity e) => new()
    {
        Id = e.Id,
        Name = e.Name,
        Description = e.Description,
        PipelineJson = e.PipelineJson,
        InputSchemaJson = e.InputSchemaJson,
        OutputSchemaJson = e.OutputSchemaJson,
        Example = e.Example,
        Category = e.Category,
        Enabled = e.Enabled,
        UsageCount = e.UsageCount,
        CreatedAt = e.CreatedAt,
        UpdatedAt = e.UpdatedAt
    };
}
