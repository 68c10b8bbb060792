using System;

namespace Dispatch.IO.SSE;

/// <summary>
/// A single Server-Sent Events event as delivered to a <see cref="SseEventSource"/>
/// consumer by <see cref="SseEventSource.ReadEventsAsync"/>. The readonly struct has no
/// per-instance heap allocations.
/// </summary>
public readonly struct SseEvent : IEquatable<SseEvent>
{
    /// <param name="eventType">The SSE <c>event:</c> field value (or <c>"message"</c> when the server did not specify one).</param>
    /// <param name="data">The accumulated <c>data:</c> field bytes (concatenated multi-line events).</param>
    public SseEvent(string eventType, ReadOnlyMemory<byte> data)
    {
        EventType = eventType;
        Data = data;
    }

    /// <summary>The SSE <c>event:</c> field value (or <c>"message"</c> when the server did not specify one).</summary>
    public string EventType { get; }

    /// <summary>
    /// The accumulated <c>data:</c> field bytes (concatenated multi-line events). <b>Copy</b> before
    /// retaining past the current <c>yield</c>-loop iteration.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    public bool Equals(SseEvent other)
    {
        // Compares byte content, not buffer identity, so events over different buffers holding the
        // same bytes are equal. Empty data equals default data.
        return string.Equals(EventType, other.EventType, StringComparison.Ordinal)
            && Data.Span.SequenceEqual(other.Data.Span);
    }

    public override bool Equals(object? obj)
    {
        return obj is SseEvent other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Hashes only the type and the data length, never the bytes, so the cost stays constant
        // and it still agrees with Equals. Events of one type whose data has the same length
        // collide.
        return HashCode.Combine(EventType, Data.Length);
    }

    public static bool operator ==(SseEvent left, SseEvent right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(SseEvent left, SseEvent right)
    {
        return !left.Equals(right);
    }
}
