using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dispatch;

/// <summary>
/// Framework-agnostic health check for the Dispatch fire-and-forget channel.
/// Constructor-inject into your health-check option, HealthChecks.UI registration,
/// or custom endpoint. No ASP.NET dependency.
/// </summary>
public sealed class DispatchHealthCheck : IHealthCheck
{
    private readonly FireChannelPool _pool;
    /// <summary>
    /// Baselines start at zero, so the first check reports all pressure seen since the pool was
    /// created.
    /// </summary>
    private long _previousOverflows;
    private long _previousDrops;
    private long _previousSpinTimeouts;

    /// <summary>
    /// Initializes a new instance of <see cref="DispatchHealthCheck"/>. Wire the result into
    /// your <c>IHealthChecksBuilder</c> (e.g. <c>AddCheck&lt;DispatchHealthCheck&gt;("dispatch")</c>);
    /// it reads aggregated pressure counters from the underlying channel pool.
    /// </summary>
    public DispatchHealthCheck(FireChannelPool pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        _pool = pool;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var mpscOverflows = _pool.MpscOverflows;
        var messagesDropped = _pool.MessagesDropped;
        var spinTimeoutLosses = _pool.SpinTimeoutLosses;
        var backpressureWaits = _pool.BackpressureWaits;
        // Counters are read one by one, not as an atomic snapshot, so values may mix slightly
        // different moments.
        var queuedCount = _pool.ApproximateCount;

        // Claim deltas atomically so two concurrent CheckHealthAsync calls
        // (e.g. a /health poller overlapping Prometheus's scrape-triggered
        // evaluations) cannot both read the same "fresh" pressure signal
        // and both trip Degraded/Unhealthy on a single underlying spike.
        var overflowDelta = ClaimDelta(ref _previousOverflows, mpscOverflows);
        // Each counter is claimed separately; two concurrent callers may each claim a different
        // counter's advance.
        var dropDelta = ClaimDelta(ref _previousDrops, messagesDropped);
        var spinTimeoutDelta = ClaimDelta(ref _previousSpinTimeouts, spinTimeoutLosses);

        var data = new Dictionary<string, object>
        {
            ["queued"] = queuedCount,
            ["overflows_total"] = mpscOverflows,
            ["drops_total"] = messagesDropped,
            ["backpressure_total"] = backpressureWaits,
            ["spillovers_total"] = _pool.MpscSpillovers,
            ["spin_timeout_losses_total"] = spinTimeoutLosses,
        };

        // Spin-timeout losses rank above drops and overflows: they report registered
        // FailureStatus, or default when no registration is present.
        if (spinTimeoutDelta > 0)
        {
            return Task.FromResult(new HealthCheckResult(
                context?.Registration?.FailureStatus ?? default,
                $"Fire channel pool had {spinTimeoutDelta} spin-timeout loss(es) since last check. " +
                $"A producer reserved a slot but did not write within the spin window — likely GC or OS scheduling stall.",
                data: data));
        }

        // Drops and overflows always advance together in HandleOverflow, so in practice both
        // deltas are non-zero at once.
        if (dropDelta > 0 || overflowDelta > 0)
        {
            return Task.FromResult(HealthCheckResult.Degraded(
                $"Fire channel pool pressure: {overflowDelta} overflow(s), {dropDelta} drop(s) since last check. " +
                $"Total queued: {queuedCount}.",
                data: data));
        }

        // Backpressure waits and spillovers are reported in data but never change the status.
        return Task.FromResult(HealthCheckResult.Healthy(
            $"Fire channel pool healthy. Queued: {queuedCount}.",
            data: data));
    }

    /// <summary>
    /// Atomically claims the delta between the previously observed counter
    /// value and the new snapshot by CAS-swapping the baseline forward.
    /// Returns 0 if the counter did not advance (or a concurrent caller
    /// already claimed the advance). Because subsequent polls see the
    /// baseline catch up to the snapshot, a poller that was slower than a
    /// concurrent one will simply see delta=0 and take the Healthy branch,
    /// avoiding spurious Degraded/Unhealthy flutter.
    /// </summary>
    private static long ClaimDelta(ref long baseline, long snapshot)
    {
        while (true)
        {
            var old = Volatile.Read(ref baseline);
            // Counters only increase, so a snapshot at or below the baseline means another caller
            // already claimed this advance. Example: baseline 3, snapshot 7 returns 4 and moves
            // baseline to 7.
            if (snapshot <= old)
                return 0;
            // On a lost race the loop rereads the baseline; it ends once the baseline reaches the
            // snapshot or this caller wins.
            if (Interlocked.CompareExchange(ref baseline, snapshot, old) == old)
                return snapshot - old;
        }
    }
}
