/*
 * Loads VersionLedger aggregates for one tenant with untracked queries and saves them through a
 * resilience policy, creating a new context for each call. With a unit of work injected, the whole
 * save is handed to it; otherwise SaveOnceAsync does an insert-or-update and then appends the
 * pending events with an expected stream version. The bump-log methods form an idempotency check:
 * IsBumpClaimedAsync only reads, while ClaimBumpAsync inserts a claim and turns a
 * unique-constraint violation into BumpAlreadyClaimedException.
 */
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// EF Core VersionLedger persistence. Without a unit of work the ledger row is
/// saved first and its pending domain events are then appended to the
/// <see cref="IEventStore"/>; staged writes are discarded if that append fails.
/// </summary>
public class EfCoreVersionLedgerRepository : IVersionLedgerRepository
{
    private readonly IDbContextFactory<ValraVanDbContext> _factory;
    private readonly IEventStore _eventStore;
    private readonly IProviderErrorDetector _errorDetector;
    private readonly ILogger<EfCoreVersionLedgerRepository> _logger;
    private readonly IResiliencePolicy _resilience;
    private readonly IStagedWriteTracker _stagedWrites;
    private readonly IUnitOfWork? _unitOfWork;

    public EfCoreVersionLedgerRepository(
        IDbContextFactory<ValraVanDbContext> factory,
        IEventStore eventStore,
        IProviderErrorDetector errorDetector,
        ILogger<EfCoreVersionLedgerRepository> logger,
        IResiliencePolicy? resilience = null,
        IStagedWriteTracker? stagedWrites = null,
        IUnitOfWork? unitOfWork = null)
    {
        _factory       = factory;
        _eventStore    = eventStore;
        _errorDetector = errorDetector;
        _logger        = logger;
        // Null-object defaults let the save path call the policy and tracker without null checks.
        _resilience    = resilience    ?? PassThroughResiliencePolicy.Instance;
        _stagedWrites  = stagedWrites  ?? NoStagedWrites.Instance;
        _unitOfWork    = unitOfWork;
    }

    public async Task<VersionLedger?> GetByWorkUnitAsync(
        string tenantId, string workUnitId, string line = "main", CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await context.VersionLedgers.AsNoTracking()
            .FirstOrDefaultAsync(e => e.WorkUnitId == workUnitId
                                   && e.Line == line
                                   && e.TenantId == tenantId, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<VersionLedger>> ListLinesAsync(
        string tenantId, string workUnitId, CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Sorting by Line keeps the order stable; a work unit with no ledgers gives an empty list.
        return await context.VersionLedgers.AsNoTracking()
            .Where(e => e.WorkUnitId == workUnitId && e.TenantId == tenantId)
            .OrderBy(e => e.Line)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<VersionLedger>> ListByTenantAsync(
        string tenantId, CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await context.VersionLedgers.AsNoTracking()
            .Where(e => e.TenantId == tenantId)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public Task SaveAsync(VersionLedger ledger, CancellationToken ct = default)
    {
        // On this path SaveOnceAsync is skipped, so the event append and the staged-write discard
        // here don't run.
        if (_unitOfWork is not null)
        {
            return _resilience.ExecuteAsync(
                inner => _unitOfWork.SaveAggregateAsync(ledger, Publishes.Nothing, inner), ct);
        }

        // Every attempt the policy makes runs SaveOnceAsync from the start, with a new context and
        // a new existence check.
        return _resilience.ExecuteAsync(inner => SaveOnceAsync(ledger, inner), ct);
    }

    private async Task SaveOnceAsync(VersionLedger ledger, CancellationToken ct)
    {
        // The list fixes the batch and its count before any write, so the expected version below
        // uses the same number of events that gets appended.
        var pendingEvents = ledger.GetUncommittedEvents().ToList();

        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The existence check decides between Update, which marks the whole aggregate as modified,
        // and Add, which inserts it.
        var exists = await context.VersionLedgers
            .AnyAsync(e => e.Id == ledger.Id, ct).ConfigureAwait(false);
        if (exists)
        {
            context.VersionLedgers.Update(ledger);
        }
        else
        {
            context.VersionLedgers.Add(ledger);
        }

        try
        {
            await context.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // ClearUncommittedEvents is never reached here, so the ledger keeps its pending events
            // for a reload and merge.
            _logger.LogInformation(
                "VersionLedger {Id}: optimistic concurrency conflict. " +
                "Full reload + merge needed.",
                ledger.Id);
            throw new ConcurrencyException(
                $"VersionLedger {ledger.Id} was modified by another request. " +
                "Full reload + merge needed.");
        }

        // The capture is taken before the append, so on failure only writes staged after it are
        // discarded.
        var staged = _stagedWrites.Capture();
        try
        {
            // Version was bumped once per pending event, so the stream stood at Version - count.
            if (pendingEvents.Count > 0)
                await _eventStore.AppendBatchAsync(pendingEvents, ledger.Version - pendingEvents.Count, ct)
                    .ConfigureAwait(false);
        }
        catch
        {
            // The ledger row was already saved by this point; the events stay uncommitted because
            // the clear below is not reached, and the error is rethrown to the resilience policy.
            staged.DiscardAdded();
            throw;
        }

        // Called only after a successful append; moving it earlier would drop events that were
        // never stored.
        ledger.ClearUncommittedEvents();
    }

    // ── Idempotency airlock ──────────────────────────────────────────────

    public async Task<bool> IsBumpClaimedAsync(
        string ledgerId, string line, Guid triggerItemId, string ruleId,
        string correlationId, string contentType, CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A claim only counts as a match when all six fields are equal; a change in any one of
        // them is treated as a separate bump.
        return await context.VersionBumpLog.AsNoTracking()
            .AnyAsync(e => e.LedgerId == ledgerId
                        && e.Line == line
                        && e.TriggerItemId == triggerItemId
                        && e.RuleId == ruleId
                        && e.CorrelationId == correlationId
                        && e.ContentType == contentType, ct).ConfigureAwait(false);
    }

    public async Task ClaimBumpAsync(
        string tenantId, string ledgerId, string line, Guid triggerItemId,
        string ruleId, string correlationId, string contentType,
        CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // ClaimedAt is stamped in UTC when the row is inserted.
        context.VersionBumpLog.Add(new VersionBumpLogEntity
        {
            TenantId       = tenantId,
            LedgerId       = ledgerId,
            Line           = line,
            TriggerItemId  = triggerItemId,
            RuleId         = ruleId,
            CorrelationId  = correlationId,
            ContentType    = contentType,
            ClaimedAt      = DateTime.UtcNow,
        });

        try
        {
            await context.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (_errorDetector.IsUniqueConstraintViolation(ex))
        {
            // Only errors the detector reports as unique-constraint violations become
            // BumpAlreadyClaimedException, so a duplicate claim fails inside the database insert;
            // any other DbUpdateException propagates unchanged.
            throw new BumpAlreadyClaimedException(
                $"Bump already claimed for ledger {ledgerId}/{line}, item {triggerItemId}, rule {ruleId}");
        }
    }
}
