/*
 * Stores and queries per-conversation cache entries through EF Core. Every method creates its own
 * short-lived context from the factory and disposes it before returning, so no tracked entities or
 * open connections survive between calls. Reads that return entities use no-tracking queries.
 * Single-entity writes go through the change tracker and SaveChanges. Bulk deletes and counts run
 * as one set-based statement each. Expiry queries share one boundary: an entry is expired once
 * ExpiresAt is at or before the given instant, and it never expires when ExpiresAt is null.
 */
using ValraVan.Storage.EfCore;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Repositories;

public class EfCoreConversationCacheRepository : IConversationCacheRepository
{
    /// <summary>
    /// The repository's only state. No context is held, so concurrent calls on one instance each
    /// get their own context instead of sharing a non-thread-safe one.
    /// </summary>
    private readonly IDbContextFactory<ValraVanDbContext> _factory;

    public EfCoreConversationCacheRepository(IDbContextFactory<ValraVanDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<ConversationCache> AddAsync(ConversationCache entity, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Marks the passed instance as Added. The method returns that same object after
        // SaveChanges, carrying any key values the store generated.
        ctx.ConversationCaches.Add(entity);
        await ctx.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return entity;
    }

    public async Task<ConversationCache?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // No tracking is needed because the context is disposed on return. Yields null when no row
        // has this Id.
        return await ctx.ConversationCaches
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IEnumerable<ConversationCache>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Loads every row into memory, newest UpdatedAt first. Yields an empty list, not null,
        // when the table is empty.
        return await ctx.ConversationCaches
            .AsNoTracking()
            .OrderByDescending(c => c.UpdatedAt)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ConversationCache> UpdateAsync(ConversationCache entity, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Update marks every property Modified, so all columns are overwritten from the passed
        // object. If no row has its key, SaveChanges affects zero rows and EF Core throws a
        // concurrency exception.
        ctx.ConversationCaches.Update(entity);
        await ctx.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return entity;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This query is tracked because Remove needs an entity the context tracks. That costs two
        // round trips, a select then a delete.
        var entity = await ctx.ConversationCaches
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (entity is null) return false;
        ctx.ConversationCaches.Remove(entity);
        await ctx.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<ConversationCache?> FindByConversationAndKeyAsync(string conversationId, string key, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // There is no ordering, so if several rows share this conversation and key, which one
        // comes back is not defined.
        return await ctx.ConversationCaches
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.ConversationId == conversationId && c.Key == key, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// UpdatedAt ties are broken by Key, so the order is stable for items saved at the same instant.
    /// </summary>
    public async Task<IEnumerable<ConversationCache>> FindByConversationIdAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await ctx.ConversationCaches
            .Where(c => c.ConversationId == conversationId)
            .AsNoTracking()
            .OrderByDescending(c => c.UpdatedAt)
            .ThenBy(c => c.Key)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<long> DeleteByConversationIdAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Sends one DELETE without loading entities and returns the affected row count, which is 0
        // for an unknown conversation.
        return await ctx.ConversationCaches
            .Where(c => c.ConversationId == conversationId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Boundary rule: an item whose ExpiresAt equals the cutoff is deleted, and items with a null
    /// ExpiresAt never expire. This is the exact complement of CountActiveAsync, so with asOf
    /// equal to cutoff, deleted plus active equals CountAllAsync. ExecuteDeleteAsync runs one
    /// set-based statement that bypasses the change tracker and SaveChanges.
    /// </summary>
    public async Task<long> DeleteExpiredAsync(DateTime cutoff, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await ctx.ConversationCaches
            .Where(c => c.ExpiresAt != null && c.ExpiresAt <= cutoff)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<long> CountAllAsync(CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // LongCount matches the long return type and avoids the int limit of Count.
        return await ctx.ConversationCaches.LongCountAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> CountByConversationIdAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await ctx.ConversationCaches
            .Where(c => c.ConversationId == conversationId)
            .LongCountAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<long> CountActiveAsync(DateTime asOf, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // For example, with asOf at 12:00, rows expiring at 12:00 are not counted, while rows
        // expiring at 12:01 and rows with a null ExpiresAt are counted.
        return await ctx.ConversationCaches
            .Where(c => c.ExpiresAt == null || c.ExpiresAt > asOf)
            .LongCountAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<long> CountActiveByConversationIdAsync(string conversationId, DateTime asOf, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The parentheses keep the conversation filter on both expiry branches. Without them,
        // never-expiring rows from every conversation would be counted.
        return await ctx.ConversationCaches
            .Where(c => c.ConversationId == conversationId && (c.ExpiresAt == null || c.ExpiresAt > asOf))
            .LongCountAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<long> CountByTypeAsync(string dataType, string? conversationId = null, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The query is built lazily, so the optional filter below is folded into a single COUNT
        // statement.
        var query = ctx.ConversationCaches.Where(c => c.DataType == dataType);
        // A null conversationId means all conversations are counted. It does not select rows whose
        // ConversationId is null.
        if (conversationId is not null)
            query = query.Where(c => c.ConversationId == conversationId);
        return await query.LongCountAsync(cancellationToken).ConfigureAwait(false);
    }
}
