/*
 * Exposes recording methods that each write one event into a single shared TelemetryRingBuffer.
 * Each event is a kind code plus a value, packed into one long. Events record a value of 1 unless
 * a value is passed, as handler durations pass elapsed ticks.
 */
namespace Dispatch.Telemetry;

/// <summary>
/// Internal telemetry recording API for hot-path instrumentation.
/// The [Conditional("DISPATCH_TELEMETRY")] attribute removes all call sites from compiled code
/// when the symbol is not defined — zero footprint on disabled hot paths.
/// </summary>
public static class DispatchTelemetry
{
    /// <summary>
    /// One static buffer is shared by all threads. Because 4096 is already a power of two, the
    /// constructor keeps it, and Drain returns at most the latest 4096 events.
    /// </summary>
    internal static readonly TelemetryRingBuffer Buffer = new(capacity: 4096);

    // Event kind constants
    internal const byte KindSendDispatched = 1;
    /// <summary>
    /// Kinds are stored in the top byte of the packed long, so each must fit in a byte and stay
    /// distinct for Drain to tell the events apart.
    /// </summary>
    internal const byte KindRequestDispatched = 2;
    internal const byte KindPublishDispatched = 3;
    internal const byte KindFireEnqueued = 4;
    internal const byte KindFireProcessed = 5;
    internal const byte KindFireDropped = 6;
    internal const byte KindFireFailed = 7;
    internal const byte KindFireSpillover = 8;
    internal const byte KindFireBackpressure = 9;
    internal const byte KindHandlerDuration = 10;
    internal const byte KindSpinTimeoutLoss = 11;

    // ---- Recording API (hot path) ----

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordSendDispatched() => Buffer.Write(new TelemetryEvent(KindSendDispatched));

    /// <summary>
    /// Conditional requires a void return, so none of these methods can report a result back to the
    /// caller.
    /// </summary>
    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordRequestDispatched() => Buffer.Write(new TelemetryEvent(KindRequestDispatched));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordPublishDispatched() => Buffer.Write(new TelemetryEvent(KindPublishDispatched));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordFireEnqueued() => Buffer.Write(new TelemetryEvent(KindFireEnqueued));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordFireProcessed() => Buffer.Write(new TelemetryEvent(KindFireProcessed));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordFireDropped() => Buffer.Write(new TelemetryEvent(KindFireDropped));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordFireFailed() => Buffer.Write(new TelemetryEvent(KindFireFailed));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordFireSpillover() => Buffer.Write(new TelemetryEvent(KindFireSpillover));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordFireBackpressure() => Buffer.Write(new TelemetryEvent(KindFireBackpressure));

    /// <summary>
    /// Pack keeps only the low 56 bits of elapsedTicks, so only non-negative values below 2^56 read
    /// back unchanged.
    /// </summary>
    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordHandlerDuration(long elapsedTicks) =>
        Buffer.Write(new TelemetryEvent(KindHandlerDuration, elapsedTicks));

    [System.Diagnostics.Conditional("DISPATCH_TELEMETRY")]
    public static void RecordSpinTimeoutLoss() => Buffer.Write(new TelemetryEvent(KindSpinTimeoutLoss));

    /// <summary>
    /// Hook for forwarding buffered events into metric instruments; currently a no-op.
    /// </summary>
    internal static void DrainIntoMetrics()
    {
    }
}
