using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Dispatch.Diagnostics;

/// <summary>
/// OpenTelemetry instrumentation for Dispatch.
/// Provides <see cref="ActivitySource"/> for distributed tracing and
/// <see cref="Meter"/> for metrics (dispatch counts, error rates, latency).
/// </summary>
public static class DispatchDiagnostics
{
    /// <summary>
    /// Listeners and OpenTelemetry configuration subscribe by these names, so renaming them
    /// silently stops collection.
    /// </summary>
    public const string ActivitySourceName = "Dispatch";
    public const string MeterName = "Dispatch";
    public const string ActivitySend = "Dispatch.Send";
    public const string ActivityPublish = "Dispatch.Publish";
    public const string ActivityRequest = "Dispatch.Request";
    public const string ActivityFire = "Dispatch.Fire";
    /// <summary>
    /// Tag keys are part of the exported schema; changing them breaks existing dashboards and
    /// queries.
    /// </summary>
    public const string TagMessageType = "dispatch.message_type";
    public const string TagHandlerCount = "dispatch.handler_count";
    public const string TagOutcome = "dispatch.outcome";
    public const string TagErrorType = "dispatch.error_type";

    /// <summary>
    /// Activity source for Dispatch operations.
    /// Activities are only created when a listener (such as the OpenTelemetry SDK) is attached;
    /// Dispatch's only job is emitting the span, not managing collection lifecycle.
    /// </summary>
    public static readonly ActivitySource ActivitySource = new(ActivitySourceName, "0.1.0");

    /// <summary>
    /// Meter for Dispatch metrics.
    /// </summary>
    public static readonly Meter Meter = new(MeterName, "0.1.0");

    // Counters — one per dispatch method family

    /// <summary>Messages dispatched via <c>SendAsync</c>.</summary>
    public static readonly Counter<long> Sent = Meter.CreateCounter<long>("dispatch.sent", "messages",
        "Messages dispatched via SendAsync");

    /// <summary>Messages dispatched via <c>PublishAsync</c>.</summary>
    public static readonly Counter<long> Published = Meter.CreateCounter<long>("dispatch.published", "messages",
        "Messages dispatched via PublishAsync");

    /// <summary>Messages dispatched via <c>RequestAsync</c>.</summary>
    public static readonly Counter<long> Requested = Meter.CreateCounter<long>("dispatch.requested", "messages",
        "Messages dispatched via RequestAsync");

    /// <summary>Messages dispatched via <c>Fire</c>.</summary>
    public static readonly Counter<long> Fired = Meter.CreateCounter<long>("dispatch.fired", "messages",
        "Messages dispatched via Fire");

    /// <summary>Dispatch operations that threw an exception.</summary>
    public static readonly Counter<long> Errors = Meter.CreateCounter<long>("dispatch.errors", "messages",
        "Dispatch operations that threw");

    // Histograms

    /// <summary>End-to-end dispatch duration in milliseconds.</summary>
    public static readonly Histogram<double> Duration = Meter.CreateHistogram<double>("dispatch.duration", "ms",
        "End-to-end dispatch duration in milliseconds");

    /// <summary>Fire enqueue duration — time to enqueue a fire message, including any backpressure wait.</summary>
    public static readonly Histogram<double> FireEnqueueDuration =
        Meter.CreateHistogram<double>("dispatch.fire.enqueue.duration", "ms",
            "Time to enqueue a fire message (including any backpressure wait)");
}
