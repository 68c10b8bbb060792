using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// EF Core repository for AgentThread aggregate.
///
/// Writes go through the active <see cref="IUnitOfWork"/> when one is present,
/// so a thread mutation lands in the session transaction together with its
/// domain events.
///
/// Without a unit of work the repository performs a resilient standalone
/// write that appends the committed events to <see cref="IEventStore"/> as a
/// side effect, discarding staged writes if that append fails.
/// </summary>
public class EfCoreAgentThreadRepository : IAgentThreadRepository
{
    private readonly IDbContextFactory<ValraVanDbContext> _factory;
    private readonly IEventStore _eventStore;
    private readonly ILogger<EfCoreAgentThreadRepository> _logger;
    private readonly IResiliencePolicy _resilience;
    private readonly IStagedWriteTracker _stagedWrites;
    private readonly IUnitOfWork? _unitOfWork;

    public EfCoreAgentThreadRepository(
        IDbContextFactory<ValraVanDbContext> factory,
        IEventStore eventStore,
        ILogger<EfCoreAgentThreadRepository> logger,
        IResiliencePolicy? resilience = null,
        IStagedWriteTracker? stagedWrites = null,
        IUnitOfWork? unitOfWork = null)
    {
        _factory = factory;
        _eventStore = eventStore;
        _logger = logger;
        // With no policy supplied, the pass-through instance is used, so calls run once with no
        // retry.
        _resilience = resilience ?? PassThroughResiliencePolicy.Instance;
        // With no tracker supplied, Capture and DiscardAdded come from the NoStagedWrites
        // instance.
        _stagedWrites = stagedWrites ?? NoStagedWrites.Instance;
        _unitOfWork = unitOfWork;
    }

    public Task<AgentThread> AddAsync(AgentThread entity, CancellationToken cancellationToken = default)
        => WriteAsync(entity, cancellationToken);

    public async Task<AgentThread> SaveAsync(AgentThread entity, CancellationToken cancellationToken = default)
        => await UpdateAsync(entity, cancellationToken).ConfigureAwait(false);

    public async Task<AgentThread?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        // Every read uses its own context that is disposed on return, so the returned entities are
        // not tracked by any live context.
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await ctx.Set<AgentThread>().FirstOrDefaultAsync(t => t.Id == id, cancellationToken).ConfigureAwait(false);
    }

    public Task<AgentThread> UpdateAsync(AgentThread entity, CancellationToken cancellationToken = default)
        => WriteAsync(entity, cancellationToken);

    /// <summary>
    /// With a unit of work the write joins it: nothing commits here, the
    /// session's owner commits everything together or rolls it back.
    /// Standalone, the write is self-contained and appends the committed
    /// events to the event store as a side effect.
    /// </summary>
    private Task<AgentThread> WriteAsync(AgentThread entity, CancellationToken cancellationToken)
    {
        if (_unitOfWork is null)
        {
            // Without a unit of work, each call commits on its own short-lived context and appends
            // events itself.
            return WriteWithoutUnitOfWorkAsync(entity, cancellationToken);
        }

        return _resilience.ExecuteAsync(
            async ct =>
            {
                // Publishes.Nothing means this call publishes no events. The unit of work's owner
                // decides when the session commits.
                await _unitOfWork.SaveAggregateAsync(entity, Publishes.Nothing, ct).ConfigureAwait(false);
                return entity;
            },
            cancellationToken);
    }

    private Task<AgentThread> WriteWithoutUnitOfWorkAsync(AgentThread entity, CancellationToken cancellationToken)
    {
        return _resilience.ExecuteAsync(async ct =>
        {
            await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // This existence check decides between Add and Update. Two concurrent first saves of
            // the same id can both see false, and the second insert then fails.
            var exists = await ctx.Set<AgentThread>()
                .AnyAsync(t => t.Id == entity.Id, ct).ConfigureAwait(false);

            if (!exists)
            {
                ctx.Set<AgentThread>().Add(entity);
            }
            else
            {
                ctx.Set<AgentThread>().Update(entity);
            }

            // The row commits before the events are appended. If the resilience policy retries
            // after an append failure, the whole delegate runs again, including the existence
            // check and this save.
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);

            // Events committed in this save. Persist them to the event store.
            await PersistEventsAsync(entity, ct).ConfigureAwait(false);

            return entity;
        }, cancellationToken);
    }

    public async Task<IEnumerable<AgentThread>> FindActiveBySessionIdAsync(
        string agentSessionId, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await ctx.Set<AgentThread>()
            .Where(t => t.AgentSessionId == agentSessionId && t.Status == ThreadStatus.Active)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IEnumerable<AgentThread>> FindActiveAsync(
        string? projectPath = null, CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var query = ctx.Set<AgentThread>().Where(t => t.Status == ThreadStatus.Active);
        // A null projectPath means every project. An empty string is still applied as a filter.
        if (projectPath is not null)
        {
            query = query.Where(t => t.ProjectPath == projectPath);
        }

        return await query.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<PagedResult<AgentThread>> SearchPagedAsync(
        int page,
        int pageSize,
        string? agentType = null,
        ThreadStatus? status = null,
        string? projectPath = null,
        int? lastHours = null,
        CancellationToken cancellationToken = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        IQueryable<AgentThread> query = ctx.Set<AgentThread>();

        if (agentType is not null) query = query.Where(t => t.AgentType == agentType);
        // A null status applies no status filter, so every status matches.
        if (status is not null) query = query.Where(t => t.Status == status);
        if (projectPath is not null) query = query.Where(t => t.ProjectPath == projectPath);

        // Compute the cut-off once so the database compares against a parameter.
        DateTime? activitySince = lastHours is int hours ? DateTime.UtcNow.AddHours(-hours) : null;
        if (activitySince is not null)
        {
            // A thread whose LastActivityAt is exactly on the cut-off is still included.
            query = query.Where(t => t.LastActivityAt >= activitySince);
        }

        // The total is counted before ordering and paging, so it covers every match, not just the
        // current page.
        var total = await query.CountAsync(cancellationToken).ConfigureAwait(false);

        var items = await query
            .OrderByDescending(t => t.LastActivityAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        return new PagedResult<AgentThread> { Items = items, TotalCount = total, Page = page, PageSize = pageSize };
    }

    /// <summary>
    /// Appends the events of a just-saved entity to the event store, then clears
    /// the entity's uncommitted events.
    ///
    /// Runs inside the storage resilience policy. If the append fails, the
    /// writes staged since the capture are discarded before the error propagates.
    /// </summary>
    private async Task PersistEventsAsync(AgentThread entity, CancellationToken cancellationToken)
    {
        // The capture has to be taken before the append, so that on failure only the writes staged
        // after this point are discarded.
        var staged = _stagedWrites.Capture();

        try
        {
            await AppendEventsAsync(entity, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // This discards staged writes only. The row saved by SaveChangesAsync above has
            // already committed, so a failure here leaves the thread stored without its events.
            staged.DiscardAdded();
            throw;
        }
    }

    private async Task AppendEventsAsync(AgentThread entity, CancellationToken cancellationToken)
    {
        var events = entity.GetUncommittedEvents().ToList();
        if (events.Count == 0)
        {
            return;
        }

        // The entity's domain version is bumped per raised event, so the batch
        // starts where this aggregate's stream did before them.
        var expectedVersion = entity.Version - events.Count;
        // The expected version is the stream's version before this batch. For example, Version 7
        // after raising 3 events gives 4. This only holds if Version was bumped once per
        // uncommitted event.
        await _eventStore.AppendBatchAsync(events, expectedVersion, cancellationToken).ConfigureAwait(false);
        // Events are cleared only after the append succeeds, so a failed append leaves them on the
        // entity and the next save can try them again.
        entity.ClearUncommittedEvents();
        _logger.LogDebug(
            "Persisted {EventCount} events for AgentThread {ThreadId} (version {Version})",
            events.Count,
            entity.Id,
            entity.Version);
    }
}
