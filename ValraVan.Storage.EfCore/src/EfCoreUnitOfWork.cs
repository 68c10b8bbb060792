/*
 * Coordinates saves and optional explicit transactions on one DbContext and runs interceptor hooks
 * around them. Every save goes through SaveCoreAsync, which records the changed entities in the
 * current TransactionContext and lets before-commit hooks veto the save. With no transaction open,
 * it then runs the after-commit hooks at once. BeginTransactionAsync opens a database transaction
 * with a fresh context, and saves made inside it leave the after-commit hooks to CommitAsync. A
 * failed commit, or RollbackAsync, runs the rollback hooks instead. The shared _current context is
 * created on first use and set back to null whenever a save or commit finishes, so data gathered
 * by several saves inside one transaction accumulates until then.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// <see cref="IUnitOfWork"/> over the scoped <see cref="DbContext"/>: saves run the registered
/// <see cref="ITransactionInterceptor"/>s, and an aggregate's row and its events are written by
/// one save of the shared context.
/// </summary>
public sealed class EfCoreUnitOfWork : IUnitOfWork
{
    private readonly DbContext _context;
    private readonly IInbox? _inbox;
    /// <summary>
    /// Filled from the constructor's interceptors first, then by AddInterceptor; every save, commit
    /// and rollback of this unit of work runs it.
    /// </summary>
    private readonly TransactionInterceptorPipeline _pipeline = new();
    private IDbContextTransaction? _transaction;
    /// <summary>
    /// Null means the next read of CurrentContext creates a new one, with empty DomainEvents and
    /// ChangedEntities.
    /// </summary>
    private TransactionContext? _current;

    public EfCoreUnitOfWork(
        DbContext context,
        IEventStore eventStore,
        IDeadLetterStore deadLetterQueue,
        IInbox? inbox = null,
        IEnumerable<ITransactionInterceptor>? interceptors = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        EventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
        DeadLetterQueue = deadLetterQueue ?? throw new ArgumentNullException(nameof(deadLetterQueue));
        _inbox = inbox;
        foreach (var interceptor in interceptors ?? [])
            _pipeline.Add(interceptor);
    }

    public IEventStore EventStore { get; }

    /// <summary>
    /// The constructor accepts no inbox, so the failure comes here, on first use, instead of at
    /// construction.
    /// </summary>
    public IInbox Inbox => _inbox
        ?? throw new InvalidOperationException("No IInbox is registered for this unit of work.");

    public IDeadLetterStore DeadLetterQueue { get; }

    /// <summary>The context of the running transaction, or of the next save when none is open.</summary>
    public TransactionContext CurrentContext => _current ??= new TransactionContext();

    /// <summary>
    /// Each call builds a new repository, but all of them share this context, so their changes go
    /// out in the same save.
    /// </summary>
    public IRepository<T> Repository<T>() where T : class, IEntity => new EfCoreRepository<T>(_context);

    public void AddInterceptor(ITransactionInterceptor interceptor)
    {
        ArgumentNullException.ThrowIfNull(interceptor);
        _pipeline.Add(interceptor);
    }

    public void RemoveInterceptor(ITransactionInterceptor interceptor) => _pipeline.Remove(interceptor);

    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // Transactions do not nest: a second begin throws instead of joining the open one.
        if (_transaction is not null)
            throw new InvalidOperationException("A transaction is already open on this unit of work.");
        // Replaces any context gathered before the transaction, so its hooks see only what happens
        // inside it.
        _current = new TransactionContext();
        // The hooks run before the database transaction opens, so if one throws, no transaction is
        // left open.
        await _pipeline.RunBeforeTransactionAsync(_current, cancellationToken).ConfigureAwait(false);
        _transaction = await _context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Saves pending changes and commits the open transaction, if any.</summary>
    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        // Always saves first. With no transaction open, that save has already run the after-commit
        // hooks, and the method returns here.
        await SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        if (_transaction is null)
            return;

        // Captured now because FinishAsync sets _current to null, and the catch below needs the
        // same context.
        var context = CurrentContext;
        try
        {
            await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Rollback hooks get the original exception, the transaction is released, and the
            // caller sees a TransactionException tagged with the Commit phase.
            await _pipeline.RunRollbackAsync(context, ex, cancellationToken).ConfigureAwait(false);
            await EndTransactionAsync().ConfigureAwait(false);
            throw new TransactionException(context.TransactionId, TransactionPhase.Commit, ex);
        }

        // The transaction is released before the after-commit hooks run, and FinishAsync then
        // clears the current context.
        await EndTransactionAsync().ConfigureAwait(false);
        await FinishAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Rolls back the open transaction and forgets every tracked change.</summary>
    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        // Works whether or not a transaction is open. CurrentContext creates a context when none
        // exists, so the rollback hooks always receive one.
        var context = CurrentContext;
        if (_transaction is not null)
            await _transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        await EndTransactionAsync().ConfigureAwait(false);
        // Drops every pending add, update and delete, so a later save on this context does not
        // write them.
        _context.ChangeTracker.Clear();
        _current = null;
        // No causing exception exists here, so the hooks get a new TransactionException tagged
        // with the Rollback phase.
        await _pipeline.RunRollbackAsync(
            context, new TransactionException(context.TransactionId, TransactionPhase.Rollback), cancellationToken).ConfigureAwait(false);
    }

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) =>
        SaveCoreAsync(ct => _context.SaveChangesAsync(ct), cancellationToken);

    /// <summary>
    /// Uses the Publishes.Everything filter to choose which events reach the interceptors.
    /// </summary>
    public Task<int> SaveAggregateAsync<T>(T aggregate, CancellationToken cancellationToken = default)
        where T : class, IAggregateRoot =>
        SaveAggregateAsync(aggregate, Publishes.Everything, cancellationToken);

    /// <summary>
    /// Adds or updates the aggregate, appends its uncommitted events (expected version: the
    /// aggregate's version before them) and clears them once written. Events for which
    /// <paramref name="leavesTheProcess"/> is true are handed to the interceptors in
    /// <see cref="TransactionContext.DomainEvents"/>.
    /// </summary>
    public async Task<int> SaveAggregateAsync<T>(T aggregate, Func<IDomainEvent, bool> leavesTheProcess, CancellationToken cancellationToken = default)
        where T : class, IAggregateRoot
    {
        ArgumentNullException.ThrowIfNull(aggregate);
        ArgumentNullException.ThrowIfNull(leavesTheProcess);

        // A snapshot taken before the save, so the counts and the append below use the events as
        // they were at the start.
        var events = aggregate.GetUncommittedEvents().ToList();
        // Only a detached aggregate needs a choice. The untracked lookup by its "Id" column
        // decides between Update for an existing row and Add for a new one.
        if (_context.Entry(aggregate).State == EntityState.Detached)
        {
            var exists = await _context.Set<T>().AsNoTracking()
                .AnyAsync(e => EF.Property<string>(e, "Id") == aggregate.Id, cancellationToken).ConfigureAwait(false);
            if (exists)
            {
                // A copy read elsewhere replaces the instance an earlier save of this scope still tracks.
                var stale = _context.ChangeTracker.Entries<T>().FirstOrDefault(e => e.Entity.Id == aggregate.Id);
                // Without this, Update would attach a second instance with the same key, and EF
                // Core rejects that.
                if (stale is not null)
                    stale.State = EntityState.Detached;
                _context.Set<T>().Update(aggregate);
            }
            else
                _context.Set<T>().Add(aggregate);
        }

        // Appended to the events already gathered, so several aggregate saves before one commit
        // hand all of their events to the hooks.
        CurrentContext.DomainEvents = CurrentContext.DomainEvents.Concat(events.Where(leavesTheProcess)).ToList();

        var written = await SaveCoreAsync(async ct =>
        {
            // Without events, this is a plain save of the context.
            if (events.Count == 0)
                return await _context.SaveChangesAsync(ct).ConfigureAwait(false);

            // Counted before the append, because the append saves the shared context and these
            // entries stop being pending. For example, 1 modified row and 3 events give 1 + 3 + 0
            // = 4.
            var pending = PendingEntries().Count();
            // The event store saves the shared context, so the row and its events commit together;
            // the second save only matters when the store runs on another context.
            await EventStore.AppendBatchAsync(events, aggregate.Version - events.Count, ct).ConfigureAwait(false);
            return pending + events.Count + await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        // A failed save throws before this line, so its events stay uncommitted on the aggregate.
        aggregate.ClearUncommittedEvents();
        return written;
    }

    /// <summary>
    /// Releases an open transaction without running rollback hooks. The DbContext itself is not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        _transaction?.Dispose();
        _transaction = null;
    }

    private IEnumerable<object> PendingEntries() =>
        _context.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .Select(e => e.Entity);

    private async Task<int> SaveCoreAsync(Func<CancellationToken, Task<int>> save, CancellationToken cancellationToken)
    {
        var context = CurrentContext;
        // Recorded before the save, while the entries are still pending, and limited to IEntity
        // instances.
        context.ChangedEntities = PendingEntries().OfType<IEntity>().ToList();
        // A veto returns 0 without saving, and the changes stay tracked.
        if (!await _pipeline.RunBeforeCommitAsync(context, cancellationToken).ConfigureAwait(false))
            return 0;

        int written;
        try
        {
            written = await save(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (_transaction is null)
        {
            _current = null;
            await _pipeline.RunRollbackAsync(context, ex, cancellationToken).ConfigureAwait(false);
            throw;
        }

        // Inside an open transaction the after-commit hooks wait for CommitAsync.
        if (_transaction is null)
            await FinishAsync(context, cancellationToken).ConfigureAwait(false);
        return written;
    }

    private async Task FinishAsync(TransactionContext context, CancellationToken cancellationToken)
    {
        // Cleared before the hooks run, so any save a hook makes starts with a new context.
        _current = null;
        await _pipeline.RunAfterCommitAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Safe to call when no transaction is open, which lets commit and rollback call it on every
    /// path.
    /// </summary>
    private async Task EndTransactionAsync()
    {
        if (_transaction is not null)
            await _transaction.DisposeAsync().ConfigureAwait(false);
        _transaction = null;
    }
}
