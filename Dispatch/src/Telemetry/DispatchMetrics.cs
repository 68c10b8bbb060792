using System.Diagnostics.Metrics;
using Dispatch.Diagnostics;

namespace Dispatch.Telemetry;

/// <summary>
/// Metric instruments emitted while dispatching mediator messages.
/// </summary>
public static class DispatchMetrics
{
    /// <summary>
    /// Each instrument is created once on the shared meter when this class is first used, and the
    /// names are the public metric identifiers, so renaming one breaks existing dashboards.
    /// </summary>
    public static readonly Counter<long> SendDispatched = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.send.count"
    );

    public static readonly Counter<long> RequestDispatched =
        DispatchDiagnostics.Meter.CreateCounter<long>("dispatch.request.count");

    public static readonly Counter<long> PublishDispatched =
        DispatchDiagnostics.Meter.CreateCounter<long>("dispatch.publish.count");

    /// <summary>
    /// Counts messages accepted for background dispatch; together with the processed, dropped and
    /// failed counters it tracks how much is still in flight.
    /// </summary>
    public static readonly Counter<long> FireEnqueued = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.fire.enqueued.count"
    );

    // Incremented once per successfully processed fire-and-forget message by the global fire-forget channel.
    public static readonly Counter<long> FireProcessed = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.fire.processed.count"
    );

    // Incremented when a fire-and-forget message is dropped because the bounded channel is
    // full under the DropWithWarning strategy.
    public static readonly Counter<long> FireDropped = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.fire.dropped.count"
    );

    // Incremented when a fire-and-forget message is dropped because processing its handlers threw
    // an exception (counted per message, not per handler).
    public static readonly Counter<long> FireFailed = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.fire.failed.count"
    );

    // Incremented when the bounded channel is saturated and the message is enqueued directly
    // into the free-list instead of the hot ring/channel.
    public static readonly Counter<long> FireSpillovers = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.fire.spillovers.count"
    );

    // Incremented when both the ring and the spillover channel are full but a HoldOnPooled
    // handoff succeeds by parking the worker until a dequeue frees channel capacity.
    public static readonly Counter<long> FireBackpressure = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.fire.backpressure.count"
    );

    // Incremented when a HoldOnPooled handoff's bounded deferred spin yields with no slot freed
    // (rented envelope disposed/freed in place on the bailout). Stays zero in a healthy system.
    public static readonly Counter<long> FireSpinTimeoutLosses = DispatchDiagnostics.Meter.CreateCounter<long>(
        "dispatch.fire.spin_timeout_losses.count"
    );

    /// <summary>
    /// Values are in milliseconds, matching the TotalMilliseconds figures recorded by the telemetry
    /// decorator, so a 1.5 s handler records 1500.
    /// </summary>
    public static readonly Histogram<double> HandlerDuration = DispatchDiagnostics.Meter.CreateHistogram<double>(
        "dispatch.handler.duration",
        unit: "ms",
        description: "Latency of Send/Request/Publish handler execution."
    );
}
