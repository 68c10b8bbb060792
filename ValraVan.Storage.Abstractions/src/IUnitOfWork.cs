/*
 * Groups typed repositories, the event store, the inbox and the dead-letter queue behind one
 * transaction scope. The scope is controlled by BeginTransactionAsync, CommitAsync and
 * RollbackAsync and is exposed through CurrentContext. Transaction interceptors can be added or
 * removed, and both SaveChangesAsync and SaveAggregateAsync return int counts.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IUnitOfWork : IDisposable
{
    IRepository<T> Repository<T>() where T : class, IEntity;
    IEventStore EventStore { get; }
    IInbox Inbox { get; }
    IDeadLetterStore DeadLetterQueue { get; }
    void AddInterceptor(ITransactionInterceptor interceptor);
    void RemoveInterceptor(ITransactionInterceptor interceptor);
    TransactionContext CurrentContext { get; }
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    Task CommitAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync(CancellationToken cancellationToken = default);
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    Task<int> SaveAggregateAsync<T>(T aggregate, CancellationToken cancellationToken = default) where T : class, IAggregateRoot;
    /// <summary>
    /// This overload adds leavesTheProcess, a predicate evaluated against a domain event. The
    /// overload above omits it.
    /// </summary>
    Task<int> SaveAggregateAsync<T>(T aggregate, Func<IDomainEvent, bool> leavesTheProcess, CancellationToken cancellationToken = default) where T : class, IAggregateRoot;
}
