namespace Dispatch.Telemetry;

/// <summary>
/// Telemetry event: a kind and a value, no boxing.
/// Written to ring buffer on the hot path.
/// </summary>
internal readonly struct TelemetryEvent(byte kind, long value = 1)
{
    /// <summary>
    /// The default value 1 lets a counting event mean one occurrence with no explicit argument.
    /// </summary>
    internal readonly byte Kind = kind;
    internal readonly long Value = value;
}
