using System.Diagnostics;

namespace ValraVan.MCP.Tools.Telemetry;

/// <summary>
/// Captures OpenTelemetry trace identifiers from the current activity context.
/// This class is used by MCP tool handlers to obtain trace and span IDs
/// for end-to-end distributed tracing.
/// </summary>
/// <remarks>
/// <para>
/// OTel trace IDs are hex-encoded strings representing 16-byte (32 hex character) trace
/// identifiers, while span IDs are 8-byte (16 hex character) identifiers.
/// </para>
/// </remarks>
public static class OtelTraceCapture
{
    /// <summary>
    /// Gets the current OpenTelemetry trace ID as a hex-encoded string.
    /// </summary>
    /// <returns>The 32-character hex-encoded trace ID, or null if no current trace context exists.</returns>
    /// <remarks>
    /// This method checks <see cref="Activity.Current"/> for an active trace context.
    /// If no activity is active (e.g., called outside an MCP request), null is returned.
    /// The trace ID is obtained from <see cref="ActivityTraceId.ToHexString()"/>.
    /// </remarks>
    public static string? CurrentTraceId()
    {
        // Activity.Current flows with the async context, so this reads the activity active on the
        // calling flow.
        var activity = Activity.Current;
        if (activity == null) return null;
        // ToHexString yields 32 lowercase hex characters for the 16-byte trace ID.
        return activity.TraceId.ToHexString();
    }

    /// <summary>
    /// Gets the current OpenTelemetry span ID as a hex-encoded string.
    /// </summary>
    /// <returns>The 16-character hex-encoded span ID, or null if no current span context exists.</returns>
    /// <remarks>
    /// This method checks <see cref="Activity.Current"/> for an active span context.
    /// The span ID is obtained from <see cref="ActivitySpanId.ToHexString()"/>.
    /// Returns null if called outside an active activity context.
    /// </remarks>
    public static string? CurrentSpanId()
    {
        // This reads the span of the current activity itself, not its parent's.
        var activity = Activity.Current;
        if (activity == null) return null;
        // ToHexString yields 16 lowercase hex characters for the 8-byte span ID.
        return activity.SpanId.ToHexString();
    }
}
