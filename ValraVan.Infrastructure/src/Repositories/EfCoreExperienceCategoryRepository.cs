/*
 * Persists experience categories through Entity Framework Core, using a context factory rather
 * than a shared context. Every method opens its own context, runs one query or save, and disposes
 * the context before returning, so no tracking state carries over between calls and returned
 * entities are detached. Add and update stamp the entity's update time before saving, and lookups
 * by id or parent match against the string form of the key.
 */
using ValraVan.Storage.EfCore;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Repositories;

public class EfCoreExperienceCategoryRepository : IExperienceCategoryRepository
{
    /// <summary>
    /// Supplies a fresh context for each call, so the repository holds no context between
    /// operations.
    /// </summary>
    private readonly IDbContextFactory<ValraVanDbContext> _factory;

    public EfCoreExperienceCategoryRepository(IDbContextFactory<ValraVanDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<ExperienceCategory> AddAsync(ExperienceCategory entity, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        
        // The entity carries its own id from construction; only the timestamp is stamped here, on
        // the caller's instance.
        entity.MarkAsUpdated();

        context.Set<ExperienceCategory>().Add(entity);
        await context.SaveChangesAsync(cancellationToken);
        
        return entity;
    }

    public async Task<ExperienceCategory?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Matching is on the string form of Id, so the id passed in must be formatted exactly as
        // Id.ToString() produces it; no match yields null.
        return await context.Set<ExperienceCategory>()
            .FirstOrDefaultAsync(c => c.Id.ToString() == id, cancellationToken);
    }

    public async Task<IEnumerable<ExperienceCategory>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        return await context.Set<ExperienceCategory>()
            .ToListAsync(cancellationToken);
    }

    public async Task<ExperienceCategory?> UpdateAsync(ExperienceCategory entity, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        
        entity.MarkAsUpdated();

        // Update attaches the detached instance and marks it Modified, so every mapped column is
        // written, not just the changed ones.
        context.Set<ExperienceCategory>().Update(entity);
        await context.SaveChangesAsync(cancellationToken);
        
        return entity;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Loading first is what lets an unknown id return false, at the cost of a second round
        // trip before the delete.
        var entity = await context.Set<ExperienceCategory>().FirstOrDefaultAsync(c => c.Id.ToString() == id, cancellationToken);
        if (entity == null) return false;

        context.Set<ExperienceCategory>().Remove(entity);
        return await context.SaveChangesAsync(cancellationToken) > 0;
    }

    public async Task<IEnumerable<ExperienceCategory>> FindByParentIdAsync(string parentId, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Uses the same string-form matching as GetByIdAsync, applied to ParentId; an empty list
        // means no children matched.
        return await context.Set<ExperienceCategory>()
            .Where(c => c.ParentId.ToString() == parentId)
            .ToListAsync(cancellationToken);
    }
}
