/*
 * Persists inbox aggregates as rows in InboxItems. Each aggregate is one head row (ParentItemId
 * null) found by tenant and aggregate key, and its events are child rows that point at the head
 * through ParentItemId. GetOrCreateAsync must create the head before AttachEventAsync can link
 * children to it; attaching to a missing head throws. Every public method opens its own DbContext
 * from the factory, so calls share no tracked state. Most writes are set-based ExecuteUpdateAsync
 * statements, and most of them bump LifecycleSequence, which SaveLifecycleAsync uses as an
 * optimistic-concurrency check. Automated transitions also write audit rows to InboxActivity on a
 * best-effort basis.
 */
using Dispatch;
using ValraVan.Application.Inbox;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Domain.Inbox.Events;
using ValraVan.Inbox.Contracts;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Text.Json;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Implements IInboxAggregateStore over the EF Core context. Head rows and child rows share one
/// table and are told apart only by ParentItemId being null.
/// </summary>
public sealed class PostgresInboxAggregateStore : IInboxAggregateStore
{
    /// <summary>
    /// Every operation creates and disposes its own context from this factory, so no method reuses
    /// change-tracker state from another.
    /// </summary>
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    /// <summary>
    /// Writes child event rows for AttachEventAsync. This store never inserts child rows itself.
    /// </summary>
    private readonly IInboxProducer _producer;
    /// <summary>
    /// Optional. When it is null, TryPublishAsync returns without doing anything.
    /// </summary>
    private readonly IPublisher? _publisher;
    /// <summary>
    /// Decides whether an attached event resurfaces its head. It is never null after construction.
    /// </summary>
    private readonly IInboxEventSignificanceClassifier _classifier;
    /// <summary>
    /// Optional hook that AttachEventAsync calls when a unit of work or a candidate unit is known.
    /// </summary>
    private readonly IVersionBumpTrigger? _versionBumpTrigger;
    /// <summary>
    /// Optional forced-push check that AttachEventAsync runs after the version trigger.
    /// </summary>
    private readonly IVersionAnchorGuard? _versionAnchorGuard;
    private readonly ILogger<PostgresInboxAggregateStore> _logger;

    /// <summary>
    /// Only the factory, producer and logger are required. The remaining dependencies may be left
    /// out, and features that depend on them are skipped.
    /// </summary>
    public PostgresInboxAggregateStore(
        IDbContextFactory<ValraVanDbContext> dbFactory,
        IInboxProducer producer,
        ILogger<PostgresInboxAggregateStore> logger,
        IPublisher? publisher = null,
        IInboxEventSignificanceClassifier? classifier = null,
        IVersionBumpTrigger? versionBumpTrigger = null,
        IVersionAnchorGuard? versionAnchorGuard = null)
    {
        _dbFactory = dbFactory;
        _producer = producer;
        _logger = logger;
        _publisher = publisher;
        // A missing classifier is replaced with the default one, so Classify can be called without
        // a null check.
        _classifier = classifier ?? new DefaultInboxEventSignificanceClassifier();
        _versionBumpTrigger = versionBumpTrigger;
        _versionAnchorGuard = versionAnchorGuard;
    }

    // ─────────────────────────── Create / merge ───────────────────────────

    public async Task<InboxAggregate> GetOrCreateAsync(
        string tenantId, string aggregateKey,
        Func<CancellationToken, Task<RemoteSnapshot>> hydrator,
        CancellationToken ct = default)
    {
        // The fast path: an existing head is returned without running the hydrator at all.
        var existing = await ReadAggregateAsync(tenantId, aggregateKey, ct).ConfigureAwait(false);
        if (existing is not null)
            return Project(existing);

        // If hydration fails, we log and fall back to a minimal placeholder.
        RemoteSnapshot snap;
        // The hydrator runs only when no head exists yet. It receives the caller's token, so
        // cancellation surfaces here as an exception and is handled by the catch below.
        try { snap = await hydrator(ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so a failed remote fetch still produces a
            // head row.
            _logger.LogWarning(ex, "Aggregate hydration failed for {Key}; using event content as placeholder", aggregateKey);
            // The placeholder takes its source from the key prefix, for example "github" from
            // "github:acme:issue:42", and uses the whole key as its title. ParseKey throws
            // ArgumentException from inside this catch when the key lacks that three-part shape.
            snap = new RemoteSnapshot { Source = ParseKey(aggregateKey).source, Title = aggregateKey, Tags = Array.Empty<string>() };
        }

        // The context is opened only after hydration, so it stays open for the insert and not
        // during a possibly slow remote call.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A new Guid is generated here and becomes the row Id. The aggregate is built in memory
        // first, so its initial lifecycle decides the stored Status.
        var aggregate = InboxAggregate.Create(Guid.NewGuid(), tenantId, aggregateKey, HeadKind, snap, DateTime.UtcNow);
        // A snapshot without content is stored as "{}". Project later turns "{}" back into a null
        // ContentJson.
        var contentJson = snap.ContentJson?.RootElement.GetRawText() ?? "{}";
        // The presentation envelope is rendered from the same JSON and tags that are stored, so
        // PresentedJson matches ContentJson on the new row.
        var presented = InboxPresentation.Render(aggregate.ContentType, contentJson, snap.Tags);

        // The insert copies fields from the snapshot. Tags, Title and Summary are normalized on
        // the way in.
        db.InboxItems.Add(new InboxItemEntity
        {
            Id = aggregate.Id,
            TenantId = tenantId,
            // A head no user owns is tenant-wide, like the child events attached to it.
            UserId = aggregate.Remote.UserId ?? IInboxProducer.TenantBroadcastUserId,
            Source = snap.Source,
            AggregateKey = aggregateKey,
            ParentItemId = null,
            LifecycleSequence = 0,
            // The not-null contentType column carries the aggregate's kind on parent rows.
            ContentType = aggregate.ContentType,
            Title = ClampField(snap.Title, 500),
            Summary = ClampField(snap.Summary, 2000),
            ContentJson = contentJson,
            // Seed the presentation envelope with the parent row.
            PresentedJson = presented.ContentJson,
            PresenterVersion = presented.Version,
            Priority = snap.Priority,
            Tags = snap.Tags?.ToArray() ?? Array.Empty<string>(),
            CanonicalTags = InboxTagCanonicalizer.Canonicalize(snap.Tags),
            CreatedAt = aggregate.CreatedAt,
            UpdatedAt = aggregate.UpdatedAt,
            Status = MapToLegacyStatus(aggregate.Lifecycle.Status, aggregate.Lifecycle.Resolution),
            RemoteVersion = snap.RemoteVersion,
            RemoteUpdatedAt = snap.RemoteUpdatedAt,
            UnitOfWork = snap.UnitOfWork,
            SourceUrl = snap.SourceUrl,
        });

        // 23505 is the PostgreSQL unique-violation code, 19 SQLite's constraint error. The insert
        // can lose a race when two callers both miss the first read for the same key.
        try
        {
            // Only a unique or constraint violation is caught here. Any other database error
            // propagates to the caller.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (ex.InnerException is DbException { SqlState: "23505" } or SqliteException { SqliteErrorCode: 19 })
        {
            // Lost the race against a concurrent writer — read the winner.
            var winner = await ReadAggregateAsync(tenantId, aggregateKey, ct).ConfigureAwait(false);
            // If the re-read finds the winner's row, it is projected like a normal hit, so both
            // racing callers see the same head.
            if (winner is not null)
                return Project(winner);
            // When even the re-read finds no head, the original DbUpdateException is kept as the
            // inner exception.
            throw new InvalidOperationException($"GetOrCreate raced on '{aggregateKey}' but no winning row was found", ex);
        }

        // The freshly created aggregate is returned without a round trip.
        return aggregate;
    }

    // ─────────────────────────── Event attach ───────────────────────────

    public async Task<Guid> AttachEventAsync(
        string tenantId, string aggregateKey,
        InboxItemDraft eventDraft,
        CancellationToken ct = default)
    {
        // The key is checked first, so a malformed key fails before any database read.
        ValidateKey(aggregateKey);

        // The head's Id is needed to set ParentItemId on the child, so the head has to exist
        // before the emit.
        var aggregate = await ReadAggregateAsync(tenantId, aggregateKey, ct).ConfigureAwait(false)
                        ?? throw new InvalidOperationException(
                            $"AttachEventAsync called for non-existent aggregate '{aggregateKey}' in tenant '{tenantId}'. " +
                            $"Call GetOrCreateAsync first.");

        // The with-expression copies the caller's draft and overrides only the linking fields. The
        // caller's own UnitOfWork wins over the head's when it is set.
        var childDraft = eventDraft with
        {
            AggregateKey = aggregateKey,
            ParentItemId = aggregate.Id,
            // Child rows carry the parent's UnitOfWork
            UnitOfWork = eventDraft.UnitOfWork ?? aggregate.UnitOfWork
        };
        // The producer writes the child row and returns its id, which is also what this method
        // returns.
        var childId = await _producer.EmitTenantAsync(tenantId, childDraft, ct).ConfigureAwait(false);

        // A significant child resurfaces the head so it sorts above stale rows;
        // the classifier alone decides significance.
        var significance = _classifier.Classify(eventDraft.ContentType, aggregate.Source, tenantId);
        // Only StartNewOrResurface bumps or reopens the head. Other classifications leave the
        // head's lifecycle untouched.
        if (significance == InboxEventBehavior.StartNewOrResurface)
        {
            // Resurfacing runs after the child is emitted and before the version hooks. If it
            // throws, the child already exists and the hooks never run.
            await ResurfaceHeadAsync(tenantId, aggregateKey,
                $"New {eventDraft.ContentType} activity", ct).ConfigureAwait(false);
        }

        // childDraft.UnitOfWork has already fallen back to the head's value, so this is the
        // child's unit of work or the head's.
        var uow = childDraft.UnitOfWork ?? aggregate.UnitOfWork;
        // The candidate unit is taken from the draft only and has no fallback to the head.
        var candidateUow = childDraft.CandidateUnitOfWork;

        // The trigger runs only when one is configured and at least one unit is known; a null uow
        // is passed as an empty string. Unlike the guard below, exceptions from the trigger are
        // not caught, so they reach the caller after EmitTenantAsync has already returned.
        if (_versionBumpTrigger is not null && (!string.IsNullOrEmpty(uow) || !string.IsNullOrEmpty(candidateUow)))
            await _versionBumpTrigger.OnChildAttachedAsync(new VersionBumpContext(
                tenantId, aggregate.Source, uow ?? string.Empty, childId,
                eventDraft.ContentType, childDraft.CorrelationId, childDraft.Title,
                childDraft.VersionBranch, candidateUow,
                childDraft.HeadBranch, childDraft.ChangedPaths,
                childDraft.PullRequestNumber,
                childDraft.PushCommitCount,
                childDraft.ConventionalCommitText,
                childDraft.PullRequestLabels), ct).ConfigureAwait(false);

        // Forced-push branch-tip guard. Runs after the trigger; a guard failure is
        // logged and does not fail the attach.
        var versionUnit = !string.IsNullOrEmpty(uow) ? uow : candidateUow;
        // The guard needs a forced push with both before and after values and some unit of work.
        // The committed unit is preferred over the candidate.
        if (_versionAnchorGuard is not null && childDraft.ForcedPush
            && !string.IsNullOrEmpty(childDraft.ForcedPushBefore)
            && !string.IsNullOrEmpty(childDraft.ForcedPushAfter)
            && !string.IsNullOrEmpty(versionUnit))
        {
            // Exceptions from the guard are caught here and do not fail the attach.
            try
            {
                // The guard is keyed by source and unit joined with a colon, for example "github"
                // and "api" become "github:api". A missing branch is passed as an empty string.
                await _versionAnchorGuard.CheckForcedPushAsync(
                    tenantId, aggregate.Source + ":" + versionUnit, childDraft.VersionBranch ?? string.Empty,
                    childDraft.ForcedPushBefore!, childDraft.ForcedPushAfter!, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception guardEx)
            {
                // Cancellation was rethrown by the filter above only when this call's own token
                // requested it. Every other failure, including cancellation from another source,
                // is logged and swallowed.
                _logger.LogWarning(guardEx,
                    "Version anchor guard threw at the attach seam for {Source}:{Unit} (forced push); continuing",
                    aggregate.Source, versionUnit);
            }
        }

        // The child id is returned whether or not the head was resurfaced or the version hooks
        // ran.
        return childId;
    }

    // ─────────────────────────── Resurfacing ───────────────────────────

    // Deferral-wake sweep. Resurfaces every aggregate head whose DeferredUntil has elapsed.
    // No tenant filter — the wake worker iterates all tenants.
    public async Task<int> ResurfaceDueDeferredAsync(DateTime asOf, int max = 500, CancellationToken ct = default)
    {
        // This context is used only for the query. Each resurface below opens its own context.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The query reads only the keys, with no tracking, and has no ordering. When more than max
        // heads are due, the database picks which ones are returned, and the rest wait for a later
        // sweep.
        var due = await db.InboxItems.AsNoTracking()
            .Where(e => e.ParentItemId == null
                && e.Status == "deferred"
                && e.DeferredUntil != null && e.DeferredUntil <= asOf)
            .Select(e => new { e.TenantId, e.AggregateKey })
            .Take(max)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Counts rows that were actually changed, not heads found. A head that changed status
        // between the query and its resurface is still counted if ResurfaceHeadAsync changes it.
        var resurfaced = 0;
        // Heads are resurfaced one at a time, each through its own update statements. A failure
        // partway through leaves the earlier heads resurfaced.
        foreach (var d in due)
        {
            // A deferred head is not pending, so it takes the reopen branch of ResurfaceHeadAsync,
            // which also clears DeferredUntil and DeferredBy.
            resurfaced += await ResurfaceHeadAsync(d.TenantId, d.AggregateKey, "Deferral ended", ct)
                .ConfigureAwait(false);
        }

        // The sum of rows changed across all resurfaced heads.
        return resurfaced;
    }

    // Approval-expiry sweep: moves every pending-approval head whose window (ExpiresAt) ended by
    // asOf to a system-expired terminal (Status=completed, Resolution=expired). No tenant
    // filter — the expiry worker iterates all tenants.
    public async Task<int> ExpireOverdueApprovalRowsAsync(DateTime asOf, int max = 500, CancellationToken ct = default)
    {
        // One context serves both the id query and the bulk update.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The ids are read first, which caps the batch at max. The update then works only on that
        // fixed set.
        var dueIds = await db.InboxItems.AsNoTracking()
            .Where(e => e.ParentItemId == null
                && e.Status == InboxApprovals.PendingStatus
                && e.ExpiresAt != null && e.ExpiresAt <= asOf)
            .Select(e => e.Id)
            .Take(max)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Returning early avoids issuing an update with an empty id list.
        if (dueIds.Count == 0) return 0;

        // Every row expired in one call gets the same UpdatedAt.
        var now = DateTime.UtcNow;
        // The status is checked again so that a row completed between the read and this update is
        // not overwritten. The return value counts only rows that were changed. LifecycleSequence
        // is not touched and no activity is recorded.
        return await db.InboxItems
            .Where(e => dueIds.Contains(e.Id) && e.Status != "completed")
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, "completed")
                .SetProperty(e => e.Resolution, "expired")
                .SetProperty(e => e.UpdatedAt, now), ct)
            .ConfigureAwait(false);
    }

    // ─────────────────────────── Manual resurface ───────────────────────────

    /// <summary>
    /// Resurface a head without emitting a new event: pending heads are bumped so they
    /// re-sort, every other head is reopened with its deferral cleared.
    /// </summary>
    public Task ResurfaceAsync(string tenantId, string aggregateKey, string reason,
        CancellationToken ct = default)
    {
        // Manual resurfacing validates the key, unlike the internal sweep path, which takes keys
        // straight from stored rows.
        ValidateKey(aggregateKey);
        // The changed-row count from the shared helper is discarded, so callers cannot tell
        // whether a head existed.
        return ResurfaceHeadAsync(tenantId, aggregateKey, reason, ct);
    }

    /// <summary>
    /// Shared by attach, the deferral sweep and manual resurface. It returns the number of head
    /// rows changed by its two updates.
    /// </summary>
    private async Task<int> ResurfaceHeadAsync(string tenantId, string aggregateKey, string reason,
        CancellationToken ct)
    {
        // The context is kept for both updates and for the activity lookup that follows them.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Both updates and the activity row share this timestamp.
        var now = DateTime.UtcNow;

        // The pending branch leaves the status as it is and bumps LifecycleSequence and UpdatedAt,
        // which moves the head up in UpdatedAt order.
        var bumped = await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null
                && e.Status == "pending")
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, "pending")
                .SetProperty(e => e.LifecycleSequence, e => e.LifecycleSequence + 1)
                .SetProperty(e => e.UpdatedAt, now), ct)
            .ConfigureAwait(false);

        // This filter is the exact complement of the pending one, so each head row is changed by
        // at most one of the two updates. It matches every non-pending status, completed and
        // rejected included.
        var reopened = await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null
                && e.Status != "pending")
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, "reopened")
                .SetProperty(e => e.ReopenedBy, "system")
                .SetProperty(e => e.ReopenReason, reason)
                // A resurfaced head must not stay deferred, so the deferral is cleared
                // together with the status reset.
                .SetProperty(e => e.DeferredUntil, (DateTime?)null)
                .SetProperty(e => e.DeferredBy, (string?)null)
                .SetProperty(e => e.LifecycleSequence, e => e.LifecycleSequence + 1)
                .SetProperty(e => e.UpdatedAt, now), ct)
            .ConfigureAwait(false);

        // The activity is written with action "reopen" whenever the head exists, including when
        // only the pending bump matched. The head is re-read afterwards, so the activity carries
        // the bumped sequence.
        await RecordAutoTransitionActivityAsync(db, tenantId, aggregateKey,
            action: "reopen", reason: reason, actor: "system", at: now, ct: ct).ConfigureAwait(false);

        // For a single head row this is 0 or 1, because the two filters never both match it.
        return bumped + reopened;
    }

    // ───────────── Reconciliation sweep primitives ──────────────

    /// <summary>
    /// Reconciliation candidates: OPEN aggregate heads ('pending' and 'deferred') whose
    /// UpdatedAt is older than asOf - maxAge and whose LastReconciledAt is NULL or older
    /// than asOf - maxAge. No tenant filter — the worker iterates all tenants.
    /// </summary>
    public async Task<IReadOnlyList<InboxReconciliationCandidate>> ListReconciliationCandidatesAsync(
        DateTime asOf, TimeSpan maxAge, int max, CancellationToken ct = default)
    {
        // The query is read-only and untracked.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // For example, an asOf of 12:00 and a maxAge of six hours give a cutoff of 06:00. A head
        // last updated at 05:00 and never reconciled qualifies, while one reconciled at 07:00 is
        // skipped.
        var cutoff = asOf - maxAge;
        // Ordered by UpdatedAt, so the longest-silent heads are taken first when max
        // truncates the list.
        return await db.InboxItems.AsNoTracking()
            .Where(e => e.ParentItemId == null
                && (e.Status == "pending" || e.Status == "deferred")
                && e.UpdatedAt <= cutoff
                && (e.LastReconciledAt == null || e.LastReconciledAt <= cutoff))
            .OrderBy(e => e.UpdatedAt)
            .Take(max)
            .Select(e => new InboxReconciliationCandidate(
                e.TenantId, e.AggregateKey!, e.Source))
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Mark a candidate reconciled — writes LastReconciledAt ONLY: no lifecycle sequence bump,
    /// no activity, and UpdatedAt is left untouched. An unmatched WHERE updates zero rows.
    /// </summary>
    public async Task MarkReconciledAsync(string tenantId, string aggregateKey, DateTime at, CancellationToken ct = default)
    {
        // Uses its own short-lived context for the single bulk update.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Because UpdatedAt is left unchanged, the head still passes the UpdatedAt test of the
        // candidate query. It is kept out of later sweeps only by LastReconciledAt, until the
        // cutoff moves past the value written here.
        await db.InboxItems
            .Where(e => e.ParentItemId == null
                && e.TenantId == tenantId
                && e.AggregateKey == aggregateKey)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.LastReconciledAt, at), ct)
            .ConfigureAwait(false);
    }

    // Reopen a closed aggregate: the head is marked reopened by the system, its deferral is
    // cleared and UpdatedAt is bumped so it resurfaces; the transition is recorded as activity.
    public async Task ReopenAsync(string tenantId, string aggregateKey, string reason, CancellationToken ct = default)
    {
        // An invalid key throws before any database work.
        ValidateKey(aggregateKey);
        // One context serves both the update and the activity lookup.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The update and the activity share this timestamp.
        var now = DateTime.UtcNow;

        // Only completed heads are reopened. The explicit null test is needed because SQL treats
        // NULL != 'rejected' as unknown, which would drop completed heads that have no resolution.
        // Heads stored as "rejected" never match the status test.
        var affected = await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null
                && e.Status == "completed"
                && (e.Resolution == null || e.Resolution != "rejected"))
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, "reopened")
                .SetProperty(e => e.ReopenedBy, "system")
                .SetProperty(e => e.ReopenReason, reason)
                .SetProperty(e => e.DeferredUntil, (DateTime?)null)
                .SetProperty(e => e.DeferredBy, (string?)null)
                .SetProperty(e => e.LifecycleSequence, e => e.LifecycleSequence + 1)
                .SetProperty(e => e.UpdatedAt, now), ct)
            .ConfigureAwait(false);

        // No activity is written when nothing was reopened. A missing head and a head that is not
        // completed both end here.
        if (affected == 0) return;

        // The activity is recorded only after the reopen has been written. Its failure is logged
        // rather than thrown.
        await RecordAutoTransitionActivityAsync(db, tenantId, aggregateKey,
            action: "reopen", reason: reason, actor: "system", at: now, ct: ct).ConfigureAwait(false);
    }

    // Remote-closed auto-resolve: closes the local head while it is still non-terminal and
    // records a system activity; already-closed heads stay untouched.
    public async Task ResolveRemoteClosedAsync(string tenantId, string aggregateKey, string reason,
        string resolution = "Completed", CancellationToken ct = default)
    {
        // An invalid key throws before any database work.
        ValidateKey(aggregateKey);
        // One context serves both the update and the activity lookup.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // ResolvedAt, UpdatedAt and the activity timestamp all share this value.
        var now = DateTime.UtcNow;

        // Any non-terminal status qualifies, deferred included. The deferral is cleared together
        // with the status change.
        var affected = await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null
                && e.Status != "completed" && e.Status != "rejected")
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, "completed")
                .SetProperty(e => e.Resolution, resolution)
                .SetProperty(e => e.ResolvedBy, "system")
                .SetProperty(e => e.ResolvedAt, (DateTime?)now)
                .SetProperty(e => e.ResolutionNotes, reason)
                .SetProperty(e => e.DeferredUntil, (DateTime?)null)
                .SetProperty(e => e.DeferredBy, (string?)null)
                .SetProperty(e => e.LifecycleSequence, e => e.LifecycleSequence + 1)
                .SetProperty(e => e.UpdatedAt, now), ct)
            .ConfigureAwait(false);

        // The early return keeps a repeated remote-close from writing duplicate activity rows.
        if (affected == 0) return; // already-closed, untracked, or tenant-mismatched — nothing to resolve

        // The action name "remote-closed" sets these rows apart from "reopen" activities in the
        // activity log.
        await RecordAutoTransitionActivityAsync(db, tenantId, aggregateKey,
            action: "remote-closed", reason: reason, actor: "system", at: now, ct: ct).ConfigureAwait(false);
    }

    /// <summary>Audit row for an automated lifecycle transition. Best-effort: an
    /// activity-write failure must never abort the transition that triggered it.</summary>
    private async Task RecordAutoTransitionActivityAsync(
        ValraVanDbContext db, string tenantId, string aggregateKey,
        string action, string reason, string actor, DateTime at, CancellationToken ct)
    {
        // Uses the caller's context, after the caller's update, so the sequence read here is the
        // one the transition just wrote.
        var agg = await db.InboxItems.AsNoTracking()
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null)
            .Select(e => new { e.Id, e.Source, e.LifecycleSequence })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        // No activity is written for a key that has no head row.
        if (agg is null) return;

        // This produces, for example, {"reason":"Deferral
        // ended","actor":"system","autoTransition":true}.
        var payload = JsonSerializer.Serialize(new { reason, actor, autoTransition = true });
        // Only the write is inside the try. An exception from the head lookup above reaches the
        // caller.
        try
        {
            // SaveActivityAsync opens a separate context and saves at once, so the activity is not
            // part of any transaction with the lifecycle update.
            await SaveActivityAsync(tenantId, agg.Id, aggregateKey, agg.Source ?? string.Empty,
                action, actor, null, at, agg.LifecycleSequence, payload, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed write is logged as a warning and swallowed. The transition has already been
            // saved by then.
            _logger.LogWarning(ex, "Failed to record auto-transition activity {Action} for {Key} (best-effort)",
                action, aggregateKey);
        }
    }

    /// <summary>Stamps a fallback correlation onto a head whose correlation_id is empty; a no-op
    /// when a producer already supplied one. Returns the effective token — the pre-existing
    /// correlation or the stamped fallback.
    /// </summary>
    public async Task<string> EnsureCorrelationAsync(
        string tenantId, string aggregateKey, string fallbackToken, CancellationToken ct = default)
    {
        // An invalid key throws before any database work.
        ValidateKey(aggregateKey);
        // One context serves both the read and the conditional update.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // This timestamp becomes UpdatedAt only when a fallback is stamped.
        var now = DateTime.UtcNow;

        // The read returns only a non-empty correlation, so a head holding "" reads as having
        // none.
        var stamped = await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null)
            .Where(e => !string.IsNullOrEmpty(e.CorrelationId))
            .Select(e => e.CorrelationId)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // An existing correlation is returned as it is, and nothing is written.
        if (!string.IsNullOrEmpty(stamped)) return stamped!; // producer-set — preserved

        // The update repeats the null-or-empty test, so a correlation written by another caller
        // since the read is not overwritten. When no head exists, nothing is updated and the
        // fallback is still returned.
        await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null
                && (e.CorrelationId == null || e.CorrelationId == ""))
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.CorrelationId, fallbackToken)
                .SetProperty(e => e.UpdatedAt, now), ct)
            .ConfigureAwait(false);

        // The fallback token is returned whether or not a head row was actually stamped.
        return fallbackToken;
    }

    /// <summary>
    /// Reads activity rows only and never touches the head row.
    /// </summary>
    public async Task<string?> GetActiveEscalatorAsync(string tenantId, string aggregateKey, CancellationToken ct = default)
    {
        // An invalid key throws before the query runs.
        ValidateKey(aggregateKey);
        // Uses its own read-only context.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The escalator is the user recorded on the newest "escalated" activity. The result is
        // null when there is none.
        return await db.InboxActivity.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.AggregateKey == aggregateKey
                && a.Action == "escalated")
            .OrderByDescending(a => a.At)
            .Select(a => a.ActorUserId ?? a.Actor)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts one activity row and saves it at once in a fresh context. Both the auto-transition
    /// path and outside callers use it.
    /// </summary>
    public async Task SaveActivityAsync(string tenantId, Guid aggregateId, string aggregateKey,
        string source, string action, string? actor, string? actorUserId, DateTime at,
        long lifecycleSequence, string? detailsJson, CancellationToken ct = default)
    {
        // The context is separate from any caller's context, so this insert commits on its own.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Inputs are normalized before storing: a source of "GitHub" is stored as "github", a null
        // or empty actor becomes "system", and empty details become "{}". A null source is stored
        // as an empty string.
        db.InboxActivity.Add(new InboxActivityEntity
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            AggregateId = aggregateId,
            AggregateKey = aggregateKey,
            Source = (source ?? string.Empty).ToLowerInvariant(),
            Action = action,
            Actor = string.IsNullOrEmpty(actor) ? "system" : actor!,
            ActorUserId = actorUserId,
            At = at,
            LifecycleSequence = lifecycleSequence,
            DetailsJson = string.IsNullOrEmpty(detailsJson) ? "{}" : detailsJson
        });
        // A failed insert throws. RecordAutoTransitionActivityAsync is the caller that turns this
        // into a logged warning.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    // ─────────────────────────── Reassignment ───────────────────────────

    public async Task<int> ReassignHeadAsync(string tenantId, string aggregateKey, string newUserId,
        string? priority, CancellationToken ct = default)
    {
        // An invalid key throws before any database work.
        ValidateKey(aggregateKey);
        // Uses its own context for the single bulk update.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Stamped as UpdatedAt on the reassigned head.
        var now = DateTime.UtcNow;
        // A query that has not been run yet, limited to the head row. Both branches below build
        // their update from it.
        var head = db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey && e.ParentItemId == null);

        // Holds the changed-row count from whichever branch runs.
        int affected;
        // A null priority means the stored priority is kept. Putting null into a single
        // SetProperty would clear it instead.
        if (priority is null)
        {
            // Changes only the owner and UpdatedAt.
            affected = await head
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.UserId, newUserId)
                    .SetProperty(e => e.UpdatedAt, now), ct)
                .ConfigureAwait(false);
        }
        else
        {
            // Changes the owner, the priority and UpdatedAt in one statement.
            affected = await head
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.UserId, newUserId)
                    .SetProperty(e => e.Priority, priority)
                    .SetProperty(e => e.UpdatedAt, now), ct)
                .ConfigureAwait(false);
        }
        // Zero means no head matched. LifecycleSequence is not changed by a reassignment.
        return affected;
    }

    // ─────────────────────────── Content presentation refresh ───────────────────────────

    /// <summary>
    /// Refresh display content and the presentation envelope on a single inbox row.
    /// </summary>
    public async Task RefreshItemContentAsync(
        string tenantId, Guid itemId, string contentJson,
        DateTime? remoteUpdatedAt = null,
        CancellationToken ct = default)
    {
        // Uses its own context for both the lookup and the update.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Addresses the row by item id, so head and child rows alike can be refreshed. The lookup
        // supplies the content type and tags used for rendering.
        var row = await db.InboxItems.AsNoTracking()
            .Where(e => e.TenantId == tenantId && e.Id == itemId)
            .Select(e => new { e.Title, e.Tags, e.ContentType })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Parsing makes malformed JSON throw before any update is issued. A blank input is parsed
        // as "{}".
        using var display = JsonDocument.Parse(string.IsNullOrWhiteSpace(contentJson) ? "{}" : contentJson);
        // A missing row gives null content type and tags. Rendering still runs, and the update
        // below then matches nothing.
        var (presentedJson, presenterVersion) = InboxPresentation.Render(row?.ContentType, contentJson, row?.Tags);

        // The stored RemoteUpdatedAt is kept when none is passed in. The other listed columns are
        // always overwritten.
        await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.Id == itemId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.ContentJson, contentJson)
                .SetProperty(e => e.PresentedJson, presentedJson)
                .SetProperty(e => e.PresenterVersion, presenterVersion)
                .SetProperty(e => e.RemoteUpdatedAt, e => remoteUpdatedAt ?? e.RemoteUpdatedAt)
                .SetProperty(e => e.UpdatedAt, DateTime.UtcNow),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites the head's remote-derived fields from a new snapshot. The lifecycle columns and
    /// LifecycleSequence are not touched.
    /// </summary>
    public async Task UpdateSnapshotAsync(
        string tenantId, string aggregateKey,
        RemoteSnapshot snapshot,
        CancellationToken ct = default)
    {
        // Uses its own context for both the lookup and the update.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Stamped as UpdatedAt on the head.
        var now = DateTime.UtcNow;
        // A snapshot without content is stored as "{}", the same as in GetOrCreateAsync.
        var contentJson = snapshot.ContentJson?.RootElement.GetRawText() ?? "{}";

        // Remote fields the snapshot leaves empty keep their stored values.
        var current = await db.InboxItems.AsNoTracking()
            .Where(e => e.TenantId == tenantId
                && e.ParentItemId == null
                && e.AggregateKey == aggregateKey)
            .Select(e => new { e.RemoteUpdatedAt, e.RemoteVersion, e.UnitOfWork, e.Title, e.Source, e.ContentType })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        // Each of these three values falls back to the stored one when the snapshot has null.
        // Title, Summary and Priority have no such fallback and are overwritten even when null.
        var remoteUpdatedAt = snapshot.RemoteUpdatedAt ?? current?.RemoteUpdatedAt;
        var remoteVersion = snapshot.RemoteVersion ?? current?.RemoteVersion;
        var unitOfWork = snapshot.UnitOfWork ?? current?.UnitOfWork;

        // Renders with the stored content type, because the snapshot does not carry one.
        var (presentedJson, presenterVersion) = InboxPresentation.Render(current?.ContentType, contentJson, snapshot.Tags);

        // Tags and SourceUrl fall back to their column values inside SQL, through the row-value
        // overloads. When there is no head, the update changes nothing.
        await db.InboxItems
            .Where(e => e.TenantId == tenantId
                && e.ParentItemId == null
                && e.AggregateKey == aggregateKey)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Title, ClampField(snapshot.Title, 500))
                .SetProperty(e => e.Summary, ClampField(snapshot.Summary, 2000))
                .SetProperty(e => e.ContentJson, contentJson)
                .SetProperty(e => e.PresentedJson, presentedJson)
                .SetProperty(e => e.PresenterVersion, presenterVersion)
                .SetProperty(e => e.Priority, snapshot.Priority)
                .SetProperty(e => e.Tags, e => snapshot.Tags != null ? snapshot.Tags.ToArray() : e.Tags)
                .SetProperty(e => e.RemoteUpdatedAt, remoteUpdatedAt)
                .SetProperty(e => e.RemoteVersion, remoteVersion)
                .SetProperty(e => e.UnitOfWork, unitOfWork)
                .SetProperty(e => e.SourceUrl, e => snapshot.SourceUrl ?? e.SourceUrl)
                .SetProperty(e => e.UpdatedAt, now), ct)
            .ConfigureAwait(false);
    }

    // ─────────────────────────── Canonical tags ───────────────────────────

    // Callers canonicalize first; this only stores the already-canonical set on the head.
    public async Task UpdateCanonicalTagsAsync(
        string tenantId, string aggregateKey, string[] canonicalTags,
        CancellationToken ct = default)
    {
        // Uses its own context for the single bulk update.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Writes only CanonicalTags. UpdatedAt and LifecycleSequence are left as they are.
        await db.InboxItems
            .Where(e => e.TenantId == tenantId && e.AggregateKey == aggregateKey
                && e.ParentItemId == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.CanonicalTags, canonicalTags), ct)
            .ConfigureAwait(false);
    }

    // ─────────────────────────── Read (raw entity) ───────────────────────────

    public async Task<InboxAggregate?> GetByKeyAsync(string tenantId, string aggregateKey, CancellationToken ct = default)
    {
        // Unlike the internal ReadAggregateAsync, this public read checks the key first.
        ValidateKey(aggregateKey);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The query reads the head row only, with no tracking.
        var entity = await db.InboxItems
            .AsNoTracking()
            .FirstOrDefaultAsync(e =>
                e.TenantId == tenantId &&
                e.AggregateKey == aggregateKey &&
                e.ParentItemId == null, ct)
            .ConfigureAwait(false);
        // A missing head returns null rather than throwing.
        return entity is null ? null : Project(entity);
    }

    // ─────────────────────────── Persist (aggregate → DB) ───────────────────────────

    public async Task SaveLifecycleAsync(
        InboxAggregate aggregate,
        IEnumerable<InboxAggregateLifecycleDomainEvent> events,
        CancellationToken ct = default)
    {
        // One context is used for the whole transaction.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The events are materialized once, so the count and the activity mapping use the same
        // list even if the strategy retries the block.
        var eventList = events.ToList();

        // Optimistic concurrency: we submit the client's last-known LifecycleSequence as the
        // expected pre-save value. If the DB has advanced past it because a concurrent write
        // landed between our read and the update, zero rows are affected and we treat it as a
        // sequence mismatch.
        var strategy = db.Database.CreateExecutionStrategy();
        // The execution strategy wraps the whole transaction, so a retrying strategy replays the
        // update, the activity inserts and the commit as one unit.
        await strategy.ExecuteAsync(async () =>
        {
            // ExecuteUpdateAsync joins this transaction, so the head update and the activity rows
            // commit or roll back together. Disposing the transaction without a commit, as happens
            // when the throws below run, rolls it back.
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            // Each staged transition bumped the sequence by one, so the stored value is behind by
            // the number of events.
            var expectedPreSaveSeq = aggregate.Lifecycle.LifecycleSequence - eventList.Count;

            // For example, a head read at sequence 7 with two staged transitions has a
            // LifecycleSequence of 9. It expects 7 in storage, and the update matches only if the
            // stored value is still 7, which it then sets to 9.
            var updated = await db.InboxItems
                .Where(i =>
                    i.TenantId == aggregate.TenantId &&
                    i.AggregateKey == aggregate.AggregateKey &&
                    i.ParentItemId == null &&
                    i.LifecycleSequence == expectedPreSaveSeq)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(i => i.Status, MapToLegacyStatus(aggregate.Lifecycle.Status, aggregate.Lifecycle.Resolution))
                    .SetProperty(i => i.AckedBy, aggregate.Lifecycle.AckedBy)
                    .SetProperty(i => i.AckedAt, aggregate.Lifecycle.AckedAt)
                    .SetProperty(i => i.DeferredUntil, aggregate.Lifecycle.DeferredUntil)
                    .SetProperty(i => i.DeferredBy, aggregate.Lifecycle.DeferredBy)
                    .SetProperty(i => i.Resolution, aggregate.Lifecycle.Resolution.HasValue ? aggregate.Lifecycle.Resolution.Value.ToString() : null)
                    .SetProperty(i => i.ResolvedBy, aggregate.Lifecycle.ResolvedBy)
                    .SetProperty(i => i.ResolvedAt, aggregate.Lifecycle.ResolvedAt)
                    .SetProperty(i => i.ResolutionNotes, aggregate.Lifecycle.ResolutionNotes)
                    .SetProperty(i => i.ReopenedBy, aggregate.Lifecycle.ReopenedBy)
                    .SetProperty(i => i.ReopenReason, aggregate.Lifecycle.ReopenReason)
                    .SetProperty(i => i.EscalationLevel, aggregate.Lifecycle.EscalationLevel)
                    .SetProperty(i => i.LifecycleSequence, aggregate.Lifecycle.LifecycleSequence)
                    .SetProperty(i => i.UpdatedAt, aggregate.UpdatedAt), ct)
                .ConfigureAwait(false);

            // Zero rows means either no head exists or another write moved its sequence. The extra
            // query below tells the two apart.
            if (updated == 0)
            {
                // Disambiguate MISSING from MISMATCH: only a stale pre-save sequence over an
                // existing row is retryable.
                var exists = await db.InboxItems.AsNoTracking()
                    .AnyAsync(i => i.TenantId == aggregate.TenantId
                        && i.AggregateKey == aggregate.AggregateKey && i.ParentItemId == null, ct)
                    .ConfigureAwait(false);
                // The exception carries both the expected pre-save value and the new sequence, so
                // the caller can reload and retry.
                if (exists)
                    throw new InboxAggregateConcurrencyException(
                        aggregate.Id.ToString(), aggregate.AggregateKey, expectedPreSaveSeq, aggregate.Lifecycle.LifecycleSequence);
                // No head exists for the key, which is not a concurrency conflict.
                throw new AggregateNotFoundException(aggregate.AggregateKey);
            }

            // One activity row is added per domain event. These are tracked inserts, which
            // SaveChangesAsync writes inside the same transaction.
            db.InboxActivity.AddRange(eventList.Select(e => InboxActivityMapper.Map(e, aggregate)));
            // Only the activity rows are pending here, because the head was already changed by
            // ExecuteUpdateAsync.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // Committing makes the lifecycle change and its audit rows visible together.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    // ─────────────────────────── Projection helpers ───────────────────────────

    private async Task<InboxItemEntity?> ReadAggregateAsync(string tenantId, string aggregateKey, CancellationToken ct)
    {
        // Opens a separate context for each read, so callers can use the result after this context
        // is disposed.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The key is not validated here. A malformed key simply finds no row.
        return await db.InboxItems
            .AsNoTracking()
            .FirstOrDefaultAsync(e =>
                e.TenantId == tenantId &&
                e.AggregateKey == aggregateKey &&
                e.ParentItemId == null, ct)
            .ConfigureAwait(false);
    }

    /// <summary>The aggregation kind a new head row carries in its content-type column.</summary>
    private const string HeadKind = "Message";

    /// <summary>
    /// Rebuilds the domain aggregate from a head row. The Remote part comes from the content
    /// columns and the lifecycle part from the status columns.
    /// </summary>
    private static InboxAggregate Project(InboxItemEntity e)
    {
        // Stored content of "{}" or null becomes a null ContentJson, mirroring how
        // GetOrCreateAsync stores a missing snapshot body. Any other text is parsed and throws if
        // it is malformed.
        var snapshot = new RemoteSnapshot
        {
            Source = e.Source,
            Title = e.Title,
            Summary = e.Summary,
            Priority = e.Priority,
            Tags = e.Tags,
            UserId = e.UserId,
            ContentJson = e.ContentJson is not null and not "{}"
                ? JsonDocument.Parse(e.ContentJson)
                : null,
            RemoteUpdatedAt = e.RemoteUpdatedAt,
            RemoteVersion = e.RemoteVersion,
            UnitOfWork = e.UnitOfWork,
            SourceUrl = e.SourceUrl
        };

        // Resolution is persisted as the enum name; any other value projects as unresolved.
        InboxResolution? resolution = Enum.TryParse<InboxResolution>(e.Resolution, out var parsedResolution)
            ? parsedResolution : null;
        // ResolutionNotes falls back to the ResolutionNote column when the first is null.
        var lifecycle = new LocalLifecycle
        {
            Status = MapStatus(e.Status),
            AckedBy = e.AckedBy,
            AckedAt = e.AckedAt,
            DeferredUntil = e.DeferredUntil,
            DeferredBy = e.DeferredBy,
            Resolution = resolution,
            ResolvedBy = e.ResolvedBy,
            ResolvedAt = e.ResolvedAt,
            ResolutionNotes = e.ResolutionNotes ?? e.ResolutionNote,
            ReopenedBy = e.ReopenedBy,
            ReopenReason = e.ReopenReason,
            EscalationLevel = e.EscalationLevel,
            LifecycleSequence = e.LifecycleSequence
        };

        // Rehydrate keeps the stored id and timestamps, unlike InboxAggregate.Create, which
        // GetOrCreateAsync uses for new heads.
        return InboxAggregate.Rehydrate(
            id: e.Id,
            tenantId: e.TenantId,
            aggregateKey: e.AggregateKey,
            contentType: e.ContentType,
            remote: snapshot,
            lifecycle: lifecycle,
            createdAt: e.CreatedAt,
            updatedAt: e.UpdatedAt);
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    internal static LocalStatus MapStatus(string? status) => status switch
    {
        null or "pending" => LocalStatus.Pending,
        // Legacy 'acked' rows read as acknowledged.
        "acked" or "acknowledged" => LocalStatus.Acknowledged,
        "deferred" => LocalStatus.Deferred,
        // 'completed' is the stored name for resolved heads.
        "rejected" or "resolved" or "completed" => LocalStatus.Resolved,
        "reopened" => LocalStatus.Reopened,
        "escalated" => LocalStatus.Escalated,
        _ => LocalStatus.Pending
    };

    /// <summary>
    /// Produces the status text stored in the Status column. Reopened and Escalated are both stored
    /// as "pending", so after a save and a read they come back as Pending through MapStatus.
    /// </summary>
    internal static string MapToLegacyStatus(LocalStatus status, InboxResolution? resolution)
    {
        // A resolved head is stored as "rejected" only when its resolution is Rejected, and as
        // "completed" in every other case, including a null resolution.
        return status switch
        {
            LocalStatus.Pending => "pending",
            LocalStatus.Reopened => "pending",   // Reopen resets the surfaced status to pending
            LocalStatus.Escalated => "pending",
            LocalStatus.Acknowledged => "acknowledged",
            LocalStatus.Deferred => "deferred",
            LocalStatus.Resolved => resolution == InboxResolution.Rejected ? "rejected" : "completed",
            _ => "pending"
        };
    }

    /// <summary>
    /// Splits a key of the form source:tenant:external-id. For example, "github:acme:issue:42"
    /// gives "github", "acme" and "issue:42", because any further colons belong to the external id.
    /// </summary>
    private static (string source, string tenantPart, string externalId) ParseKey(string key)
    {
        // The first colon ends the source segment.
        var firstColon = key.IndexOf(':');
        // A result of -1 means there is no colon, and 0 means the source is empty. Both are
        // rejected.
        if (firstColon <= 0)
            throw new ArgumentException($"Aggregate key missing first ':' delimiter: '{key}'");

        // The search starts just past the first colon.
        var secondColon = key.IndexOf(':', firstColon + 1);
        // This test rejects a missing second colon (-1), an empty tenant segment, where the colons
        // are adjacent, and an empty external id, where the key ends with the second colon.
        if (secondColon <= firstColon + 1 || secondColon == key.Length - 1)
            throw new ArgumentException($"Aggregate key missing second ':' or external-id: '{key}'");

        // Range slicing drops both delimiters from the returned parts.
        return (key[..firstColon], key[(firstColon + 1)..secondColon], key[(secondColon + 1)..]);
    }

    /// <summary>
    /// Throws ArgumentException for a null or empty key, or for one without the three-part shape.
    /// It returns nothing.
    /// </summary>
    private static void ValidateKey(string key)
    {
        // This check runs first, so a null key never reaches IndexOf in ParseKey.
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Aggregate key is required.", nameof(key));
        // Called only for its exceptions. The parsed parts are discarded.
        ParseKey(key);
    }

    // Best effort: a failed publish must not undo the persisted row.
    private async Task TryPublishAsync(InboxItemEntity e, string tier, CancellationToken ct)
    {
        // Without a publisher, no event is built at all.
        if (_publisher is null) return;
        // Any exception from publishing, cancellation included, is caught below.
        try
        {
            // Builds the event from the row's stored fields. The tier comes from the caller, and
            // CreatedAt is used as the emit time.
            await _publisher.PublishAsync(new InboxItemEmitted
            {
                ItemId = e.Id, TenantId = e.TenantId, UserId = e.UserId,
                Source = e.Source, ContentType = e.ContentType,
                Title = e.Title, Summary = e.Summary, Priority = e.Priority,
                CorrelationId = e.CorrelationId,
                SuggestedAction = e.SuggestedAction, SuggestedOperation = e.SuggestedOperation,
                Tier = tier, AggregateKey = e.AggregateKey, ParentItemId = e.ParentItemId,
                EmittedAtUtc = e.CreatedAt
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The failure is logged with the row id and not rethrown.
            _logger.LogWarning(ex, "Failed to publish InboxItemEmitted for aggregate row {Id} (best-effort)", e.Id);
        }
    }

    // Caps a display field at the given length, ending with an ellipsis.
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
    private static string? ClampField(string? value, int max)
    {
        // A null value, or one already within the limit, is returned unchanged.
        if (value is null || value.Length <= max) return value;
        // One position is kept back for the ellipsis. With max 500 and a 600-character value, 499
        // characters plus "…" make exactly 500.
        var end = max - 1;
        // value[end - 1] is the last character kept. If it is a high surrogate, its partner at
        // value[end] would be cut off, so the high surrogate is dropped too and the result is one
        // character shorter.
        if (char.IsHighSurrogate(value[end - 1])) end--; // never split a surrogate pair
        // The range slice allocates the prefix, and the single ellipsis character is added after
        // it.
        return value[..end] + "…";
    }
}
