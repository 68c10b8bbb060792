namespace Dispatch;

/// <summary>
/// A fixed-size, lock-free Single-Producer Single-Consumer ring buffer.
/// The producer thread calls <see cref="TryEnqueue" />; the consumer thread dequeues.
/// <para/>
/// The ring buffer eliminates per-message heap allocations (linked-list nodes).
/// </summary>
internal sealed class SPSCRingBuffer
{
    private readonly object?[] _buffer;
    private readonly int _mask;

    // Cache-line padding between producer-written and consumer-written fields.
    // Without this, the producer field and the consumer field may share
    // a 64-byte cache line, causing false sharing.
    private long _pad0, _pad1, _pad2, _pad3, _pad4, _pad5, _pad6;
    private int _head; // Written by consumer only
    private long _pad7, _pad8, _pad9, _pad10, _pad11, _pad12, _pad13;
    private volatile int _tail; // Written by producer only
    private long _pad14, _pad15, _pad16, _pad17, _pad18, _pad19, _pad20;

    public SPSCRingBuffer(int capacity)
    {
        if (capacity <= 0 || (capacity & (capacity - 1)) != 0)
        {
            throw new ArgumentException("Capacity must be a power of 2.", nameof(capacity));
        }

        _buffer = new object?[capacity];
        _mask = capacity - 1;
        _head = 0;
        _tail = 0;
    }

    /// <summary>
    /// Attempts to enqueue <paramref name="message" /> into the ring buffer.
    /// Must only be called from the producer thread.
    /// Returns <see langword="false" /> when the buffer is full.
    /// </summary>
    public bool TryEnqueue(object message)
    {
        var tail = _tail;
        // Tail and head are kept as masked indexes, so one slot is left empty to tell a full
        // buffer from an empty one; usable capacity is capacity - 1.
        var next = unchecked(tail + 1) & _mask;

        // Head is read with acquire semantics so this thread sees the consumer's latest progress
        // before it reuses a slot.
        if (next == Volatile.Read(in _head))
        {
            return false; // Full
        }

        // Only the producer writes this slot, so no CAS is needed; the barrier below publishes the
        // item before the new tail becomes visible.
        _buffer[tail] = message;
        Thread.MemoryBarrier(); // Ensure write visible before tail update
        _tail = next;
        return true;
    }

    /// <summary>
    /// Moves up to <paramref name="destination"/>.Length items into <paramref name="destination"/>.
    /// Must only be called from the consumer thread. Returns the number of items written.
    /// </summary>
    public int DequeueUpTo(Span<object> destination)
    {
        var head = _head;
        var tail = _tail;
        var count = 0;
        while (count < destination.Length && head != tail)
        {
            destination[count++] = _buffer[head]!;
            _buffer[head] = null;
            head = (head + 1) & _mask;
        }

        Volatile.Write(ref _head, head);
        return count;
    }

    /// <summary>Approximate current item count.</summary>
    public int Count
    {
        get
        {
            var head = _head;
            var tail = _tail;
            // Masking the difference handles wraparound; for example tail 2 and head 1020 with
            // capacity 1024 gives 6.
            return unchecked(tail - head) & _mask;
        }
    }
}
