using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Inbox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Lazy-first reconciliation: instead of a remote push per source, each sweep re-validates the
/// *oldest-stamped* open aggregates against their source and catches up with what changed while
/// we weren't looking.
///
/// It is ROTATION, not triage: stamping LastReconciledAt makes a checked aggregate go to the back
/// of the queue, so every open aggregate is re-checked periodically — including quiet ones nobody
/// happens to open. The stamp is monotone, so a failing item cannot stall the sweep.
///
/// It runs as the configured service user. If the service user has no credentials, the
/// dispatcher's connection check fails and that aggregate is skipped — there is no silent
/// downgrade to the event user.
/// </summary>
/// <remarks>
/// Self-throttling: one sweep at a time (a single BackgroundService loop) and a bounded slice
/// per sweep (MaxPerSweep); each refetch goes through the dispatcher like any other provider call.
/// </remarks>
public sealed class InboxReconciliationSweeper : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly InboxReconciliationOptions _options;
    private readonly ILogger<InboxReconciliationSweeper> _logger;

    public InboxReconciliationSweeper(
        IServiceScopeFactory scopeFactory,
        IOptions<InboxReconciliationOptions> options,
        ILogger<InboxReconciliationSweeper> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("Inbox reconciliation sweeper disabled");
            return;
        }

        try
        {
            // Task.Delay rejects a negative TimeSpan, so a negative setting becomes no delay.
            // Cancellation during the grace period ends the service quietly.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _options.StartupDelaySeconds)), stoppingToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }

        // The interval has a floor of 30 s, so a setting of 5 still waits 30 s. The first tick
        // comes one full interval after the delay. With the defaults that is 120 + 900 = 1020 s
        // after start.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(30, _options.IntervalSeconds)));
        while (!stoppingToken.IsCancellationRequested
               && await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            // Each sweep is awaited inside the loop, so sweeps never overlap. PeriodicTimer
            // buffers at most one tick, so a sweep longer than the interval delays the next one
            // rather than queueing several.
            await RunOnceAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        try
        {
            // A new scope per sweep keeps scoped services from living as long as this singleton
            // hosted service.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var store = scope.ServiceProvider.GetRequiredService<IInboxAggregateStore>();
            var dispatcher = scope.ServiceProvider.GetRequiredService<IPluginDispatcher>();

            var refreshed = await ProcessOnceAsync(store, dispatcher, DateTime.UtcNow, ct).ConfigureAwait(false);
            if (refreshed > 0)
                _logger.LogInformation("Inbox reconciliation refreshed {Count} aggregates", refreshed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Swallowed so the timer loop keeps ticking. An exception escaping ExecuteAsync would
            // end this BackgroundService.
            _logger.LogError(ex, "Inbox reconciliation sweep failed");
        }
    }

    /// <summary>
    /// One sweep: the oldest open aggregates, re-validated. Internal + (store, dispatcher, now)
    /// parameters so the rotation and the changed-vs-unchanged outcome are testable without a
    /// DI container, a Gmail profile, or a wall clock.
    /// </summary>
    internal async Task<int> ProcessOnceAsync(
        IInboxAggregateStore store, IPluginDispatcher dispatcher, DateTime now, CancellationToken ct)
    {
        // Clamped to between 1 and 720 hours, so 0 becomes 1 h and 1000 becomes 720 h.
        var staleness = TimeSpan.FromHours(Math.Clamp(_options.StalenessHours, 1, 24 * 30));
        // Clamped to between 1 and 1000, so 0 still checks one aggregate and 5000 checks 1000.
        var max = Math.Clamp(_options.MaxPerSweep, 1, 1000);

        var candidates = await store.ListReconciliationCandidatesAsync(now, staleness, max, ct)
            .ConfigureAwait(false);

        var refreshed = 0;
        // Sources that differ only in case share a pause. The set is local, so a pause never
        // outlives this sweep.
        var paused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();

            // Once a source says it is unreachable, stop asking it for the rest of this round —
            // the remaining candidates would all just repeat the same failure. Other sources are
            // unaffected.
            if (paused.Contains(candidate.Source)) continue;

            try
            {
                // Only an aggregate that was resurfaced counts. Fill-ins, skips and failed
                // refetches do not.
                if (await ReconcileOneAsync(store, dispatcher, candidate, now, ct).ConfigureAwait(false))
                    refreshed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (RemoteFetchUnavailableException ex)
            {
                // The failing candidate skips the stamp below through continue. So do the
                // remaining candidates from the same source. They keep their old LastReconciledAt
                // and stay first in line for the next sweep.
                paused.Add(candidate.Source);
                _logger.LogInformation(
                    "Reconciliation paused for {Source}: unavailable ({Reason}). " +
                    "{Refreshed} converged so far this round; other sources continue and the next sweep resumes this one.",
                    candidate.Source, ex.Message, refreshed);
                continue;
            }
            catch (Exception ex)
            {
                // Per-aggregate failure never aborts the sweep, and never wedges it: the cursor
                // is advanced below regardless, so the same broken item moves to the back.
                _logger.LogWarning(ex,
                    "Reconciliation failed for {AggregateKey} (tenant {Tenant}); continuing",
                    candidate.AggregateKey, candidate.TenantId);
            }

            // Rotation, not triage: advance this aggregate's cursor whether the refetch
            // succeeded or not, so every open aggregate is re-checked periodically — including
            // ones the upstream no longer returns at all, which are otherwise re-selected every
            // sweep. A failing store write is logged; it must not abort the rest of the sweep.
            try
            {
                // Every aggregate in one sweep gets the same stamp, `now`, so their relative order
                // is settled by the store.
                await store.MarkReconciledAsync(candidate.TenantId, candidate.AggregateKey, now, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to stamp LastReconciledAt for {AggregateKey} (tenant {Tenant})",
                    candidate.AggregateKey, candidate.TenantId);
            }
        }

        return refreshed;
    }

    private async Task<bool> ReconcileOneAsync(
        IInboxAggregateStore store,
        IPluginDispatcher dispatcher,
        InboxReconciliationCandidate candidate,
        DateTime now,
        CancellationToken ct)
    {
        var serviceUser = _options.ServiceUserEmail;
        // Acts as the configured service user inside the candidate's tenant, never as the user
        // behind the original event.
        var scope = ScopeContext.FromAuthenticated(
            serviceUser, candidate.TenantId, serviceUser, null, default(CallerChannel), null, null, null);
        var request = new FetchAggregateCommand(candidate.AggregateKey, scope);

        RemoteSnapshot? snapshot;
        try
        {
            snapshot = await dispatcher.RequestAsync<FetchAggregateCommand, RemoteSnapshot>(request, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (IsCredentialsNotConfigured(ex))
        {
            // The service user has no credentials for this source yet. No silent fallback to the
            // event user — skip and try next sweep.
            _logger.LogDebug(
                "Reconciliation skipped for {AggregateKey}: service user has no {Source} credentials",
                candidate.AggregateKey, candidate.Source);
            return false;
        }
        catch (RemoteFetchUnavailableException)
        {
            // The source is unreachable. Retrying a batch of refetches against it is futile and
            // only extends its outage. Propagate to ProcessOnceAsync, which ends the rest of this
            // round *for that source* and lets the next sweep pick up the remaining candidates.
            throw;
        }
        catch (Exception ex)
        {
            // Any other refetch failure only skips this aggregate. The caller still stamps it.
            _logger.LogWarning(ex, "Reconciliation refetch failed for {AggregateKey} (tenant {Tenant})",
                candidate.AggregateKey, candidate.TenantId);
            return false;
        }

        // An empty answer is treated as "nothing new", and the aggregate is still stamped by the
        // caller.
        if (snapshot is null)
        {
            _logger.LogDebug("Reconciliation refetch returned null for {AggregateKey}", candidate.AggregateKey);
            return false;
        }

        // Work against a fresh aggregate view so the changed-vs-not decision is against what we
        // already persisted, not the stale candidate snapshot.
        var head = await store.GetByKeyAsync(candidate.TenantId, candidate.AggregateKey, ct)
            .ConfigureAwait(false);
        if (head is null) return false; // deleted between sweep and refetch

        // Whether the refetched version is newer than the one already held.
        var remoteMoved = RemoteSnapshotFreshness.IsNewer(snapshot, head.Remote);

        // Changed = the remote has something we don't, without being a newer version.
        var changedSomething = !remoteMoved && HasSomethingNewToSay(snapshot, head);

        if (!remoteMoved && !changedSomething)
        {
            // No fill-in needed and the remote hasn't moved. Nothing to guard or persist.
            return false;
        }

        // The refetched snapshot is stored before either outcome below, so fill-in and resurface
        // both leave it persisted.
        await store.UpdateSnapshotAsync(candidate.TenantId, candidate.AggregateKey, snapshot, ct)
            .ConfigureAwait(false);

        if (!remoteMoved)
        {
            // Fill-in only: the remote had different content for what we already knew. No
            // resurface — the remote hasn't changed — so mutations stand.
            _logger.LogDebug(
                "Reconciliation filled in richer content for {AggregateKey} (tenant {Tenant}); remote unchanged",
                candidate.AggregateKey, candidate.TenantId);
            return false;
        }

        // Only reached when the remote version is newer. This brings the aggregate back to
        // attention.
        await store.ResurfaceAsync(
                candidate.TenantId,
                candidate.AggregateKey,
                "remote changed while unobserved",
                ct)
            .ConfigureAwait(false);

        _logger.LogInformation(
            "Reconciliation found newer remote state for {AggregateKey} (tenant {Tenant}); snapshot updated",
            candidate.AggregateKey, candidate.TenantId);
        return true;
    }

    /// <summary>
    /// True when the fresh remote view's content does not match what we hold, or when it
    /// carries a source URL that differs from ours.
    /// </summary>
    private static bool HasSomethingNewToSay(RemoteSnapshot snapshot, InboxAggregate head)
    {
        // This compares the raw JSON text as held. A missing stored body is passed as null, and
        // Matches decides how null compares.
        var headJson = head.Remote.ContentJson is { } element
            ? element.RootElement.GetRawText()
            : null;

        if (!RemoteSnapshotContent.Matches(headJson, snapshot.ContentJson))
            return true;

        // Content unchanged: a new, different source URL still counts as new.
        return !string.IsNullOrEmpty(snapshot.SourceUrl)
               && !string.Equals(snapshot.SourceUrl, head.Remote.SourceUrl, StringComparison.Ordinal);
    }

    /// <summary>
    /// A provider rejection at the dispatcher whose ErrorCode (on the exception or any inner
    /// exception) says the credentials are not configured.
    /// </summary>
    private static bool IsCredentialsNotConfigured(Exception ex)
    {
        const string Code = "CREDENTIALS_NOT_CONFIGURED";
        // The outermost exception is checked first, then each InnerException in turn.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // Matched by reflection, so any exception type with a string ErrorCode property
            // qualifies. A missing or non-string property is ignored.
            if (e.GetType().GetProperty("ErrorCode")?.GetValue(e) is string code &&
                string.Equals(code, Code, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}

/// <summary>Runtime knobs: <c>Workers:InboxReconciliation</c>.</summary>
public sealed class InboxReconciliationOptions
{
    /// <summary>
    /// The sweeper clamps bound values. The interval is at least 30 s, the startup delay at least
    /// 0, MaxPerSweep 1–1000 and StalenessHours 1–720.
    /// </summary>
    public const string SectionName = "Workers:InboxReconciliation";

    /// <summary>Email of the service user the sweep acts as when refetching.</summary>
    public string? ServiceUserEmail { get; set; }

    /// <summary>
    /// When false, ExecuteAsync logs once and returns, so no timer is ever started.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How often the rotation runs. Fifteen minutes: fresh enough that nothing sits
    /// unchecked for long, slow enough that the bounded slice per sweep fits the source's quota.</summary>
    public int IntervalSeconds { get; set; } = 900;

    /// <summary>Grace before the first sweep.</summary>
    public int StartupDelaySeconds { get; set; } = 120;

    /// <summary>Aggregates refetched per sweep: one sweep never hammers a source, and the
    /// oldest-stamped-first order spreads the load over time.</summary>
    public int MaxPerSweep { get; set; } = 50;

    /// <summary>Staleness window handed to the candidate query (hours).</summary>
    public int StalenessHours { get; set; } = 24;
}
