namespace Dispatch;

/// <summary>
/// A fixed-size, lock-free Multi-Producer Single-Consumer ring buffer.
/// Many producer threads call <see cref="TryEnqueue" />; exactly one consumer thread dequeues.
/// <para/>
/// Enqueue uses CAS on the tail pointer, so contention between concurrent producers is resolved without locks.
/// </summary>
internal sealed class MPSCRingBuffer
{
    private readonly object?[] _buffer;
    private readonly int _mask;

    // Cache-line padding between producer-written and consumer-written fields
    // prevents false sharing when producers and the consumer run on different cores.
    private long _pad0, _pad1, _pad2, _pad3, _pad4, _pad5, _pad6;
    private volatile int _head; // Written by consumer only
    private long _pad7, _pad8, _pad9, _pad10, _pad11, _pad12, _pad13;
    private int _tail; // Written by producers via CAS only
    private long _pad14, _pad15, _pad16, _pad17, _pad18, _pad19, _pad20;

    // Telemetry: spin timeout losses
    private long _spinTimeoutLosses;

    public MPSCRingBuffer(int capacity)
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
    /// Thread-safe; multiple producer threads may call this concurrently.
    /// Returns <see langword="false" /> when the buffer is full.
    /// </summary>
    public bool TryEnqueue(object message)
    {
        while (true)
        {
            var currentTail = Volatile.Read(in _tail);
            var currentHead = _head;

            // The buffer counts as full at capacity - 1 items, so one slot always stays unused;
            // the uint cast keeps the difference correct after the int counters wrap.
            if ((uint)(currentTail - currentHead) >= (uint)_mask)
            {
                return false; // Full
            }

            var newTail = currentTail + 1;

            // Only the producer whose CAS succeeds owns slot currentTail; losers loop and re-read
            // both counters, because head may also have moved.
            if (Interlocked.CompareExchange(ref _tail, newTail, currentTail) == currentTail)
            {
                // CAS won; write the slot
                Volatile.Write(ref _buffer[currentTail & _mask], message);
                return true;
            }
        }
    }

    /// <summary>
    /// Moves up to <paramref name="destination"/>.Length items into <paramref name="destination"/>.
    /// Must only be called from the single consumer thread. A slot whose producer won the CAS but
    /// has not written it yet is waited for briefly; if it stays empty the drain stops there and
    /// the loss is counted in <see cref="SpinTimeoutLosses"/>.
    /// </summary>
    public int DequeueUpTo(Span<object> destination)
    {
        var head = _head;
        var tail = Volatile.Read(in _tail);
        var count = 0;
        while (count < destination.Length && head != tail)
        {
            ref var slot = ref _buffer[head & _mask];
            var item = Volatile.Read(ref slot);
            if (item is null)
            {
                var spinner = new SpinWait();
                while (item is null && !spinner.NextSpinWillYield)
                {
                    spinner.SpinOnce();
                    item = Volatile.Read(ref slot);
                }

                if (item is null)
                {
                    Interlocked.Increment(ref _spinTimeoutLosses);
                    break;
                }
            }

            destination[count++] = item;
            slot = null;
            head++;
        }

        _head = head;
        return count;
    }

    /// <summary>Approximate current item count.</summary>
    public int Count
    {
        get
        {
            var head = _head;
            var tail = Volatile.Read(in _tail);
            // Head and tail are read at different moments without a lock, so concurrent producers
            // or the consumer can make the result stale.
            return unchecked((int)((uint)(tail - head)));
        }
    }

    /// <summary>Cumulative count of spin timeout losses (telemetry).</summary>
    public long SpinTimeoutLosses => Interlocked.Read(in _spinTimeoutLosses);
}
