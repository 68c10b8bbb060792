/*
 * Keeps interceptors sorted by ascending Order and runs each hook across them in that order. The
 * before-commit pass acts as a veto and stops at the first refusal. Before-transaction exceptions
 * propagate to the caller, while after-commit and rollback exceptions are swallowed.
 */
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Runs registered storage transaction interceptors around write commits.
/// </summary>
public sealed class TransactionInterceptorPipeline
{
    private readonly List<ITransactionInterceptor> _interceptors = new();

    public void Add(ITransactionInterceptor interceptor)
    {
        _interceptors.Add(interceptor);
        // Re-sorting after every add keeps the list ordered by Order, but List.Sort is not stable,
        // so interceptors with equal Order may not keep their insertion order.
        _interceptors.Sort((a, b) => a.Order.CompareTo(b.Order));
    }

    public void Remove(ITransactionInterceptor interceptor)
    {
        _interceptors.Remove(interceptor);
    }

    public async Task RunBeforeTransactionAsync(TransactionContext context, CancellationToken cancellationToken = default)
    {
        foreach (var interceptor in _interceptors)
            await interceptor.OnBeforeTransactionAsync(context, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> RunBeforeCommitAsync(TransactionContext context, CancellationToken cancellationToken = default)
    {
        foreach (var interceptor in _interceptors)
        {
            // Short-circuits on the first false: with Orders 1, 2 and 3, a false from 2 means 3 is
            // never asked.
            if (!await interceptor.OnBeforeCommitAsync(context, cancellationToken).ConfigureAwait(false))
                return false;
        }

        return true;
    }

    public async Task RunAfterCommitAsync(TransactionContext context, CancellationToken cancellationToken = default)
    {
        foreach (var interceptor in _interceptors)
        {
            // Each failure is swallowed so the remaining interceptors still run.
            try
            {
                await interceptor.OnAfterCommitAsync(context, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    public async Task RunRollbackAsync(TransactionContext context, Exception exception, CancellationToken cancellationToken = default)
    {
        foreach (var interceptor in _interceptors)
        {
            // Same as after-commit: a throwing interceptor does not stop the rest from seeing the
            // rollback.
            try
            {
                await interceptor.OnRollbackAsync(context, exception, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}
