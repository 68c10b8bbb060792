using Dispatch;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// <see cref="IExperienceRepository"/> over the <c>experiences</c> table; each call uses its own
/// short-lived context. Soft-deleted rows are not returned. With a publisher, a write goes through
/// the request's scoped context instead, together with the outbox rows of the aggregate's events.
/// </summary>
public class EfCoreExperienceRepository(
    IDbContextFactory<ValraVanDbContext> factory, IPublisher? publisher = null, ValraVanDbContext? scopedContext = null)
    : IExperienceRepository
{
    public Task<Experience> SaveAsync(Experience entity, CancellationToken cancellationToken = default)
        => WriteAsync(entity, async db =>
        {
            var exists = await db.Experiences.AnyAsync(e => e.Id == entity.Id, cancellationToken).ConfigureAwait(false);
            if (exists) db.Experiences.Update(entity); else db.Experiences.Add(entity);
        }, cancellationToken);

    public async Task<Experience> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return (await Live(db).FirstOrDefaultAsync(e => e.Id == id, cancellationToken).ConfigureAwait(false))!;
    }

    public Task<Experience> UpdateAsync(Experience entity, CancellationToken cancellationToken = default)
        => WriteAsync(entity, db =>
        {
            db.Experiences.Update(entity);
            return Task.CompletedTask;
        }, cancellationToken);

    /// <summary>
    /// Stages the row, publishes the aggregate's uncommitted events (the outbox gateway stages their
    /// rows on the scoped context, as <see cref="EventSourcedFocusRepository"/> does) and saves both
    /// in one <c>SaveChanges</c>; the row is detached afterwards, so the request can load it again.
    /// </summary>
    private async Task<Experience> WriteAsync(Experience entity, Func<ValraVanDbContext, Task> stage, CancellationToken ct)
    {
        var staging = publisher is not null && scopedContext is not null;
        await using var owned = staging ? null : await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var db = owned ?? scopedContext!;
        await stage(db).ConfigureAwait(false);
        if (staging)
            foreach (var evt in entity.GetUncommittedEvents().ToList())
                // dynamic binds the publish to the event's runtime type, which the routing keys on.
                await publisher!.PublishAsync((dynamic)evt, ct);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        if (staging) db.Entry(entity).State = EntityState.Detached;
        entity.ClearUncommittedEvents();
        return entity;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.Experiences.Where(e => e.Id == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false) > 0;
    }

    public async Task<IEnumerable<Experience>> FindByIdsAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        var list = ids.ToList();
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await Live(db).Where(e => list.Contains(e.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<PagedResult<Experience>> GetPagedAsync(int page, int pageSize, CancellationToken cancellationToken = default)
        => PageAsync(q => q.OrderBy(e => e.CreatedAtUtc), page, pageSize, cancellationToken);

    public Task<PagedResult<Experience>> GetPagedRecentAsync(int page, int pageSize, CancellationToken cancellationToken = default)
        => PageAsync(q => q.OrderByDescending(e => e.UpdatedAt), page, pageSize, cancellationToken);

    public Task<PagedResult<Experience>> GetPagedByCategoryAsync(string category, int page, int pageSize, CancellationToken cancellationToken = default)
        => PageAsync(q => q.Where(e => e.Category == category).OrderByDescending(e => e.UpdatedAt), page, pageSize, cancellationToken);

    /// <summary>Experiences of the category (all when it is empty), best net feedback first.</summary>
    public Task<PagedResult<Experience>> GetPagedByFeedbackAsync(string category, int page, int pageSize, CancellationToken cancellationToken = default)
        => PageAsync(q => (string.IsNullOrEmpty(category) ? q : q.Where(e => e.Category == category))
            .OrderByDescending(e => e.PositiveFeedbackCount - e.NegativeFeedbackCount).ThenByDescending(e => e.UpdatedAt), page, pageSize, cancellationToken);

    public Task<PagedResult<Experience>> GetPagedUnembeddedAsync(int page, int pageSize, CancellationToken cancellationToken = default)
        => PageAsync(q => q.Where(e => !e.IsEmbedded).OrderBy(e => e.CreatedAtUtc), page, pageSize, cancellationToken);

    public async Task<long> CountAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await Live(db).LongCountAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> CountUnembeddedAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await Live(db).LongCountAsync(e => !e.IsEmbedded, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Experience> FindByEntityKeyAsync(string entityKey, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return (await Live(db).FirstOrDefaultAsync(e => e.EntityKey == entityKey, cancellationToken).ConfigureAwait(false))!;
    }

    private static IQueryable<Experience> Live(ValraVanDbContext db) => db.Experiences.AsNoTracking().Where(e => !e.IsDeleted);

    private async Task<PagedResult<Experience>> PageAsync(
        Func<IQueryable<Experience>, IQueryable<Experience>> shape, int page, int pageSize, CancellationToken ct)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Max(pageSize, 1);
        await using var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var query = shape(Live(db));
        var total = await query.LongCountAsync(ct).ConfigureAwait(false);
        var items = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct).ConfigureAwait(false);
        return new PagedResult<Experience> { Items = items, TotalCount = total, Page = page, PageSize = pageSize };
    }
}
