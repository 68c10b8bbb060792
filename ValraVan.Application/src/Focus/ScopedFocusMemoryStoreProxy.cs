/*
 * Implements IFocusMemoryStore by forwarding every call to a TScoped store resolved from a new
 * async service scope. That scope is disposed as soon as the awaited call finishes. The only state
 * kept is the scope factory, so no store instance or scoped dependency lives on between calls.
 * TScoped must be registered under its concrete type, or GetRequiredService throws.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;

using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Application.Focus;

/// <summary>
/// Scoped-service proxy for <see cref="IFocusMemoryStore"/>.
/// Resolves the scoped store from a fresh service scope on each call,
/// allowing a singleton ValraVan registry to hold a store that
/// depends on scoped services.
/// </summary>
/// <typeparam name="TScoped">
/// The concrete scoped store type.
/// Must implement <see cref="IFocusMemoryStore"/>.
/// </typeparam>
public sealed class ScopedFocusMemoryStoreProxy<TScoped>
    : IFocusMemoryStore
    where TScoped : class, IFocusMemoryStore
{
    /// <summary>
    /// The scope factory is the only field and is never replaced, so one proxy can serve concurrent
    /// callers.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ScopedFocusMemoryStoreProxy(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    // -- IFocusMemoryStore --------------------------------------------------

    public async Task AppendAsync(
        string focusKey,
        FocusMemoryEntry entry,
        CancellationToken ct = default)
    {
        // With await using, the scope is disposed only after the awaited store call completes,
        // including async-disposable services. Returning the store's task without awaiting it
        // would dispose the scope while that task was still running.
        await using var scope =
            _scopeFactory.CreateAsyncScope();
        var store =
            scope.ServiceProvider
                 .GetRequiredService<TScoped>();
        // ConfigureAwait(false) keeps the continuation and the scope disposal off any captured
        // synchronization context.
        await store.AppendAsync(focusKey, entry, ct)
                   .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FocusMemoryEntry>> GetAllAsync(
        string focusKey,
        CancellationToken ct = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store =
            scope.ServiceProvider.GetRequiredService<TScoped>();
        return await store.GetAllAsync(focusKey, ct)
                          .ConfigureAwait(false);
    }

    /// <summary>
    /// The default count of 50 is passed on unchanged, and any limit on its range is left to the
    /// store.
    /// </summary>
    public async Task<IReadOnlyList<FocusMemoryEntry>> GetRecentAsync(
        string focusKey,
        int count = 50,
        CancellationToken ct = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store =
            scope.ServiceProvider.GetRequiredService<TScoped>();
        return await store.GetRecentAsync(focusKey, count, ct)
                          .ConfigureAwait(false);
    }

    public async Task RemoveAsync(
        string focusKey,
        string memoryId,
        CancellationToken ct = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store =
            scope.ServiceProvider.GetRequiredService<TScoped>();
        // A removal runs in its own scope, so it shares no unit of work with earlier appends made
        // through this proxy.
        await store.RemoveAsync(focusKey, memoryId, ct)
                   .ConfigureAwait(false);
    }

    public async Task<int> GetCountAsync(
        string focusKey,
        CancellationToken ct = default)
    {
        await using var scope =
            _scopeFactory.CreateAsyncScope();
        var store =
            scope.ServiceProvider.GetRequiredService<TScoped>();
        return await store.GetCountAsync(focusKey, ct)
                          .ConfigureAwait(false);
    }
}
