using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// <see cref="IRepository{T}"/> over one <see cref="DbContext"/>; every repository made on the same
/// context shares its change tracker.
/// </summary>
public class EfCoreRepository<T> : IRepository<T>
    where T : class, IEntity
{
    private readonly DbContext _context;

    public EfCoreRepository(DbContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <inheritdoc />
    public Task<T?> FindOneAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default) =>
        _context.Set<T>().FirstOrDefaultAsync(predicate, cancellationToken);

    /// <inheritdoc />
    public async Task InsertAsync(T entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _context.Set<T>().AddAsync(entity, cancellationToken).ConfigureAwait(false);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
