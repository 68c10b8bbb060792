using System.Runtime.CompilerServices;

namespace Dispatch.Telemetry;

/// <summary>
/// Ring buffer for zero-allocation telemetry event recording.
/// Multiple hot-path threads write; a single drain caller reads the events.
/// Each slot holds an event packed into a single long (kind in the top byte, value in the low 56 bits).
/// </summary>
internal sealed class TelemetryRingBuffer
{
    private readonly long[] _buffer;
    private readonly int _mask;
    private readonly int _capacity;

    // Padding between the write head (tail) and the drain cursor (head)
    // keeps the producer's counter and the consumer's counter on different cache lines.
    private long _tail; // Write sequence (via Interlocked.Increment)
    private long _pad0, _pad1, _pad2, _pad3, _pad4, _pad5, _pad6;
    private long _head; // Drain cursor

    internal TelemetryRingBuffer(int capacity = 4096)
    {
        // Round to next power of 2 for fast mask-based index
        var c = 1;

        // The capacity is rounded up to a power of two; for example 5000 becomes 8192. A capacity
        // of 0 or less gives 1.
        while (c < capacity)
        {
            c <<= 1;
        }

        _capacity = c;
        _mask = c - 1;
        _buffer = new long[c];
    }

    /// <summary>Write a telemetry event (hot path, inlined, lock-free).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(TelemetryEvent evt)
    {
        // Interlocked.Increment hands each writer its own sequence number; subtracting 1 makes the
        // first write land in slot 0.
        var seq = Interlocked.Increment(ref _tail) - 1;
        Volatile.Write(ref _buffer[seq & _mask], Pack(evt.Kind, evt.Value));
    }

    /// <summary>Drain up to destination.Length events. Called by the background thread.</summary>
    internal int Drain(Span<TelemetryEvent> destination)
    {
        // If writers have lapped the reader, the older slots have already been overwritten, so the
        // cursor jumps to the oldest event still held.
        var tail = Volatile.Read(in _tail);
        var head = _head;
        // If more than capacity items behind, skip to keep only the most recent window
        if (tail - head > _capacity)
        {
            head = tail - _capacity;
        }

        var count = 0;

        while (head < tail && count < destination.Length)
        {
            // A slot whose sequence number has been claimed but not yet written may still hold the
            // previous event.
            var packed = Volatile.Read(ref _buffer[head & _mask]);

            destination[count++] = Unpack(packed);
            head++;
        }

        // _head is written without synchronization, so Drain must only ever be called by one
        // thread at a time.
        _head = head;

        return count;
    }

    // kind (1 byte) << 56 | value (56 bits)
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long Pack(byte kind, long value) => (long)kind << 56 | (value & 0x00FFFFFFFFFFFFFFL);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static TelemetryEvent Unpack(long packed) =>
        new((byte)(packed >> 56), packed & 0x00FFFFFFFFFFFFFFL);
}
