/*
 * Consumes member work messages from an event bus and folds each member's action outcome into a
 * stored collective operation. ExecuteAsync waits five seconds, subscribes HandleAsync to a queue,
 * then idles until shutdown and unsubscribes. HandleAsync opens one DI scope per message and
 * passes the scoped repository, driver registry, candidate source and predicate evaluator to
 * FoldMemberAsync. FoldMemberAsync loads the operation and checks the tenant, the sequence fence
 * and membership. It then runs the driver, evaluates the goal predicate if there is one, records
 * the outcome and saves, reloading and repeating on a concurrency conflict.
 */
using Dispatch.IO;
using ValraVan.Storage.Abstractions;
using ValraVan.CollectiveOps.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// BackgroundService member tick: subscribes <see cref="CollectiveOpMemberWork"/> from Dispatch.IO,
/// resolves the action driver, applies or confirms effect, and folds the result into the durable operation
/// via ICollectiveOpRepository.SaveAsync (OCC, bounded retries).
/// </summary>
public sealed class CollectiveOpMemberWorker : BackgroundService
{
    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<CollectiveOpMemberWorker> _logger;
    /// <summary>
    /// This is the total number of save attempts per message, not the number of extra retries. A
    /// conflict on attempts one to four triggers a reload, and the fifth conflict propagates.
    /// </summary>
    private const int MaxOccRetries = 5;

    public CollectiveOpMemberWorker(
        IEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        ILogger<CollectiveOpMemberWorker> logger)
    {
        _eventBus = eventBus;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during this delay, the delay throws OperationCanceledException and no
        // subscription is made.
        await Task.Delay(5000, stoppingToken);

        var subscription = await _eventBus.SubscribeAsync<CollectiveOpMemberWork>(
            async (work, ct) => await HandleAsync(work, ct),
            new SubscriptionOptions
            {
                QueueName = "collectiveop-member-work",
                RoutingKey = "collectiveop.member.work",
                PrefetchCount = 4,
            },
            stoppingToken);

        _logger.LogInformation("CollectiveOpMemberWorker listening (id: {SubId})", subscription.SubscriptionId);

        try
        {
            // Parks until stoppingToken is cancelled; swallowing that cancellation lets the
            // finally block run the unsubscribe on a normal shutdown.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // This passes CancellationToken.None because stoppingToken is already cancelled on the
            // normal shutdown path and could abort the unsubscribe.
            await subscription.UnsubscribeAsync(CancellationToken.None);
            _logger.LogInformation("CollectiveOpMemberWorker stopped");
        }
    }

    private async Task HandleAsync(CollectiveOpMemberWork work, CancellationToken ct)
    {
        // Disposing the scope when the method exits releases the scoped services after the fold,
        // including when the fold throws.
        using var scope = _scopeFactory.CreateScope();

        var repo = scope.ServiceProvider.GetRequiredService<ICollectiveOpRepository>();
        var drivers = scope.ServiceProvider.GetRequiredService<ICollectiveActionDriverRegistry>();
        var candidates = scope.ServiceProvider.GetRequiredService<ICollectiveOpCandidateSource>();
        var predicates = scope.ServiceProvider.GetRequiredService<IPredicateEvaluator>();

        await FoldMemberAsync(work, repo, drivers, candidates, predicates, ct);
    }

    /// <summary>
    /// Core fold logic, extracted for unit testability. Called by <see cref="HandleAsync"/> with scoped services.
    /// </summary>
    internal async Task FoldMemberAsync(
        CollectiveOpMemberWork work,
        ICollectiveOpRepository repo,
        ICollectiveActionDriverRegistry drivers,
        ICollectiveOpCandidateSource candidates,
        IPredicateEvaluator predicates,
        CancellationToken ct = default)
    {
        // Each attempt reloads the operation and reruns every check and the driver call, so a
        // retried save never writes on top of a stale copy.
        for (int attempt = 1; attempt <= MaxOccRetries; attempt++)
        {
            var op = await repo.LoadAsync(work.OperationId, ct).ConfigureAwait(false);
            if (op is null)
            {
                _logger.LogWarning(
                    "CollectiveOp {OperationId} not found — dropping member work for {MemberId}",
                    work.OperationId, work.MemberId);
                return;
            }

            // Tenant belt on the message (producer supplies TenantId; spec §7). Defense in depth after load.
            if (op.TenantId != work.TenantId)
            {
                _logger.LogWarning(
                    "CollectiveOp {OperationId} tenant mismatch (op={OpTenant}, msg={MsgTenant}) — dropping",
                    work.OperationId, op.TenantId, work.TenantId);
                return;
            }

            // Idempotency fence (§2.4): skip if this approvalSeq was already folded.
            if (op.Members.TryGetValue(work.MemberId, out var existing) &&
                existing.LastFoldedAttempt >= work.ApprovalSeq)
            {
                _logger.LogDebug(
                    "Member {MemberId} already folded at attempt {Recorded} (msg seq {Seq}) — skipping redelivery",
                    work.MemberId, existing.LastFoldedAttempt, work.ApprovalSeq);
                return;
            }

            // Only an absent member reaches this drop. A present member with an equal or higher
            // LastFoldedAttempt already returned at the fence. For example, with LastFoldedAttempt
            // 3, an ApprovalSeq of 3 is skipped as a redelivery, while 4 passes here.
            if (!op.Members.TryGetValue(work.MemberId, out var standing))
            {
                _logger.LogWarning(
                    "Member {MemberId} not found in op {OperationId} — dropping",
                    work.MemberId, work.OperationId);
                return;
            }

            // A missing driver returns normally rather than throwing, so this message ends without
            // an outcome recorded for the member.
            var driver = drivers.Resolve(op.ActionRef);
            if (driver is null)
            {
                _logger.LogWarning(
                    "No driver for action {ActionRef} in op {OperationId} — dropping member work for {MemberId} (permanent config error)",
                    op.ActionRef, work.OperationId, work.MemberId);
                return;
            }

            // Idempotent-at-target: Apply only when the member is not already at target.
            MemberActionResult actionResult;
            // A member already at target counts as NoOp without ApplyAsync, so replaying work
            // after a lost save does not apply the action twice.
            if (await driver.IsAtTargetAsync(standing.Member, op.ActionRef, ct).ConfigureAwait(false))
            {
                actionResult = new MemberActionResult(MemberActionOutcomeKind.NoOp);
            }
            else
            {
                // FormInput dictionary<string,string> -> IReadOnlyDictionary<string, object>
                IReadOnlyDictionary<string, object>? formInput = work.FormInput is null
                    ? null
                    : work.FormInput.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.Ordinal);

                // Form input is copied with an ordinal comparer and its string values boxed as
                // object; a null FormInput reaches the driver as null.
                actionResult = await driver.ApplyAsync(standing.Member, op.ActionRef, formInput, ct).ConfigureAwait(false);
            }

            // The outcome carries work.ApprovalSeq, the same value the fence compares with
            // LastFoldedAttempt.
            var outcome = new MemberOutcome(work.MemberId, actionResult.Kind, actionResult.ErrorCode, work.ApprovalSeq);
            var predicateResults = new List<MemberPredicateResult>();

            // Evaluate Goal.TargetPredicate against the member's candidate fields.
            var goalPredicate = op.Goal.TargetPredicate;
            // A null or empty TargetPredicate skips the candidate lookup and leaves
            // predicateResults empty.
            if (goalPredicate is not null && goalPredicate.Length > 0)
            {
                var candidateList = await candidates.GetCandidatesAsync(op.ActionRef, op.TenantId, ct).ConfigureAwait(false);
                // Candidates are fetched for the whole action and tenant and indexed by EntityId
                // with ordinal comparison. ToDictionary throws if two candidates share an
                // EntityId. A member absent from the list gets no predicate result.
                var dict = candidateList.ToDictionary(c => c.Member.EntityId, c => (IReadOnlyDictionary<string, object>)c.Fields, StringComparer.Ordinal);
                if (dict.TryGetValue(work.MemberId, out var fields))
                {
                    predicateResults.Add(new MemberPredicateResult(work.MemberId, predicates.Evaluate(goalPredicate, fields)));
                }
            }

            // This mutates only the loaded copy; nothing is persisted until SaveAsync succeeds.
            op.RecordOutcomesWithPredicate(new[] { outcome }, predicateResults);

            try
            {
                // A ConcurrencyException here is caught below only while attempt is below
                // MaxOccRetries. The fifth one escapes through FoldMemberAsync and HandleAsync, as
                // does any other exception on any attempt.
                await repo.SaveAsync(op, ct).ConfigureAwait(false);

                _logger.LogInformation(
                    "Folded member {MemberId} into op {OperationId} (outcome={Outcome}, seq={Seq})",
                    work.MemberId, work.OperationId, actionResult.Kind, work.ApprovalSeq);
                return;
            }
            catch (ConcurrencyException) when (attempt < MaxOccRetries)
            {
                // Logging only; the loop then moves to the next attempt, which reloads the
                // operation.
                _logger.LogDebug(
                    "OCC conflict folding member {MemberId} in op {OperationId} (attempt {Attempt}) — reloading",
                    work.MemberId, work.OperationId, attempt);
            }
        }
    }
}
