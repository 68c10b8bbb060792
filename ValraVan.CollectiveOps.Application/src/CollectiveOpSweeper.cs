namespace ValraVan.CollectiveOps.Application;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// The periodic catch-up sweep: walks every open Operation
/// (<see cref="ICollectiveOpReadStore"/>), re-checks its execution driver, members'
/// live state and achievement predicates, advances the members' own transitions, and
/// enforces bounds. The sweep is a hosted worker; it idles when
/// <c>Workers:CollectiveOpSweep:Enabled</c> is off or no tenant is bound.
/// </summary>
public sealed class CollectiveOpSweeper(
    IServiceScopeFactory scopeFactory,
    IOptions<CollectiveOpSweepOptions> options,
    ILogger<CollectiveOpSweeper> logger) : BackgroundService
{
    private readonly CollectiveOpSweepOptions _options = options?.Value ?? new CollectiveOpSweepOptions();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            logger.LogInformation(
                "CollectiveOpSweeper disabled — Workers:CollectiveOpSweep:Enabled=false");
            return;
        }

        if (string.IsNullOrWhiteSpace(_options.TenantId))
        {
            logger.LogWarning(
                "CollectiveOpSweeper: no Tenant:Id bound — sweep will NOT run");
            return;
        }

        try
        {
            // The startup delay is clamped to [0, 600] seconds; a stop request during the wait
            // ends the worker without running a sweep.
            await Task.Delay(
                TimeSpan.FromSeconds(Math.Clamp(_options.StartupDelaySeconds, 0, 600)), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Values outside [30, 3600] are clamped, so for example 5 becomes a 30-second interval.
        var interval = TimeSpan.FromSeconds(Math.Clamp(_options.IntervalSeconds, 30, 3600));
        using var timer = new PeriodicTimer(interval);
        while (true)
        {
            try
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "CollectiveOp sweep failed");
            }

            // The first sweep runs straight after the startup delay, and later sweeps follow each
            // tick. WaitForNextTickAsync returns false only once the timer is disposed.
            if (!await timer.WaitForNextTickAsync(stoppingToken)) return;
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        // Each pass gets a fresh scope, so scoped services such as the repository are never shared
        // between sweeps.
        await using var scope = scopeFactory.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var readStore = sp.GetService<ICollectiveOpReadStore>();
        var repo = sp.GetService<ICollectiveOpRepository>();
        var drivers = sp.GetService<ICollectiveActionDriverRegistry>();
        var candidates = sp.GetService<ICollectiveOpCandidateSource>();
        var predicates = sp.GetService<IPredicateEvaluator>();
        if (readStore is null || repo is null || drivers is null || candidates is null || predicates is null)
        {
            // Not wired in this host: skip.
            logger.LogWarning(
                "CollectiveOpSweeper: engine services not registered in this host — sweep will NOT run");
            return;
        }

        // Optional: without an escalator the sweep still evaluates SLA/stall state
        // but has nobody to notify.
        var escalator = sp.GetService<ICollectiveOpEscalator>();

        await ProcessOnceAsync(readStore, repo, drivers, candidates, predicates, escalator,
            _options.TenantId!, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One sweep pass over the read store for <paramref name="tenantId"/> as of
    /// <paramref name="now"/>, fully parameterised so it can run without a host.
    /// </summary>
    internal async Task<IReadOnlyList<SweepMark>> ProcessOnceAsync(
        ICollectiveOpReadStore readStore,
        ICollectiveOpRepository repo,
        ICollectiveActionDriverRegistry drivers,
        ICollectiveOpCandidateSource candidates,
        IPredicateEvaluator predicates,
        ICollectiveOpEscalator? escalator,
        string tenantId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var open = await readStore.ListNeedingSweepAsync(tenantId, ct).ConfigureAwait(false);
        if (open.Count == 0) return [];

        // Only the first MaxPerSweep operations, clamped to [1, 10000], are handled in a pass. The
        // rest wait for a later sweep.
        var cap = Math.Clamp(_options.MaxPerSweep, 1, 10000);
        var marks = new List<SweepMark>();
        foreach (var candidate in open.Take(cap))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Reads the authoritative aggregate, not the view.
                var op = await repo.LoadAsync(candidate.OperationId, ct).ConfigureAwait(false);
                // The aggregate is checked again because the read-store view can be stale: it may
                // be closed or belong to another tenant.
                if (op is null || op.TenantId != tenantId || op.Status == CollectiveOpStatus.Closed)
                    continue;

                // 1) execution driver: a missing or unresolvable driver stalls the
                //    operation; flag it and escalate, never iterate its members.
                var driver = drivers.Resolve(op.ActionRef);
                if (driver is null || !await driver.IsResolvableAsync(op.ActionRef, ct).ConfigureAwait(false))
                {
                    var reason = driver is null ? "no-driver" : "unresolvable";
                    var freshStall = op.MarkStalled(reason, now);
                    // The SLA is still checked on a stalled operation, so a deadline passing while
                    // stalled is still flagged.
                    var freshBreach = op.EvaluateSla(now);
                    // The save comes before any escalation, so a notification never reports a
                    // transition that was not persisted.
                    await repo.SaveAsync(op, ct).ConfigureAwait(false);
                    if (freshStall)
                    {
                        marks.Add(new SweepMark(op.OperationId, MarkKind.Stall));
                        if (escalator is not null)
                            await escalator.EscalateStalledAsync(op, reason, ct).ConfigureAwait(false);
                    }

                    if (freshBreach)
                    {
                        marks.Add(new SweepMark(op.OperationId, MarkKind.Breach));
                        if (escalator is not null)
                            await escalator.EscalateSlaBreachAsync(op, op.Goal.Deadline!.Value, ct).ConfigureAwait(false);
                    }
                    continue;   // never iterate a dead operation's members
                }

                // Driver resolvable again: clear a previous stall.
                var freshUnstall = op.ClearStall(now);

                // 2) advance the members' own transitions. Standing re-elects; candidates
                //    are only fetched when re-election or goal evaluation needs them.
                var needsCandidates = op.Mode == ElectionMode.Standing || !string.IsNullOrEmpty(op.Goal.TargetPredicate);
                // When neither standing re-election nor a goal predicate is in play, the candidate
                // source is not called.
                IReadOnlyList<CollectiveOpCandidate> by = needsCandidates
                    ? await candidates.GetCandidatesAsync(op.ActionRef, tenantId, ct).ConfigureAwait(false)
                    : [];
                if (op.Mode == ElectionMode.Standing)
                {
                    var pred = op.ElectionPredicate;
                    // With no election predicate, every candidate wins.
                    var winners = string.IsNullOrEmpty(pred)
                        ? by.Select(c => c.Member).ToList()
                        : by.Where(c => predicates.Evaluate(pred, c.Fields)).Select(c => c.Member).ToList();
                    op.ReElect(winners);
                }

                var goalPred = op.Goal.TargetPredicate;
                if (!string.IsNullOrEmpty(goalPred))
                {
                    var evaluate = op.MembersNeedingReevaluation();
                    if (evaluate.Count > 0)
                    {
                        // This reuses the candidates fetched for election, so both steps see the
                        // same snapshot. ToDictionary throws on duplicate entity ids, and that
                        // skips this operation for the pass.
                        var facts = by.ToDictionary(c => c.Member.EntityId, c => c.Fields, StringComparer.Ordinal);
                        var evaluated = evaluate
                            .Where(m => facts.ContainsKey(m.EntityId))
                            .Select(m => new MemberPredicateResult(
                                m.EntityId, predicates.Evaluate(goalPred, facts[m.EntityId])))
                            .ToList();
                        op.ReevaluatePredicates(evaluated);
                    }
                }

                // 3) bounds
                var breach = op.EvaluateSla(now);

                await repo.SaveAsync(op, ct).ConfigureAwait(false);

                // Notifications run after the save, only when this sweep made the
                // transition, so a flapping policy notifies once per transition.
                if (breach)
                {
                    marks.Add(new SweepMark(op.OperationId, MarkKind.Breach));
                    if (escalator is not null)
                        await escalator.EscalateSlaBreachAsync(op, op.Goal.Deadline!.Value, ct).ConfigureAwait(false);
                }

                if (freshUnstall)
                {
                    marks.Add(new SweepMark(op.OperationId, MarkKind.Unstall));
                    if (escalator is not null)
                        await escalator.NotifyStallClearedAsync(op, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that a stop request halts the pass. Any other
                // failure affects only this operation.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "CollectiveOp sweep: failed to process op {Op}; continuing",
                    candidate.OperationId);
            }
        }

        return marks;
    }

    internal sealed record SweepMark(string OperationId, MarkKind Kind);

    internal enum MarkKind
    {
        Breach,
        Stall,
        Unstall
    }
}

public sealed class CollectiveOpSweepOptions
{
    /// <summary>
    /// Master switch (bound from <c>Workers:CollectiveOpSweep:Enabled</c>). The sweep
    /// is ON by default: with no tenant bound it idles and logs a warning.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Bound tenant scope. Required — the sweep does not run without it.</summary>
    public string? TenantId { get; set; }

    /// <summary>Seconds between sweeps. Clamped to [30, 3600].</summary>
    public int IntervalSeconds { get; set; } = 300;

    /// <summary>Seconds to wait after start before the first sweep. Default 90.</summary>
    public int StartupDelaySeconds { get; set; } = 90;

    /// <summary>Per-sweep cap on processed operations. Default 200.</summary>
    public int MaxPerSweep { get; set; } = 200;
}
