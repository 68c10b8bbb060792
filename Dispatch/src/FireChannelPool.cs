using System.Runtime.CompilerServices;

namespace Dispatch;

/// <summary>
/// Lock-free partitioned channel pool for fire-and-forget message dispatch.
/// Each thread gets exclusive access to a dedicated SPSC channel on first call,
/// eliminating Interlocked round-robin contention. Shared producers fall back to MPSC.
/// </summary>
/// <remarks>
/// Drained by <see cref="DispatchBackgroundService"/>.
/// </remarks>
public sealed class FireChannelPool : IDisposable
{
    /// <summary>
    /// Fixed at construction; the count never changes, so slot indices handed to threads stay
    /// valid.
    /// </summary>
    private readonly SPSCRingBuffer[] _spscChannels;
    private readonly MPSCRingBuffer _mpscChannel;
    private readonly FireChannelPoolOptions _options;
    private readonly SemaphoreSlim _backpressure;

    // Partitioning state — per-thread assignment via ThreadLocal
    // Value = SPSC channel index + 1 (0 = unassigned, -1 = route via MPSC)
    private readonly ThreadLocal<int> _threadSpscIndex = new(() => 0);
    // Interlocked counter used to hand out SPSC slots
    private int _nextExclusiveIndex;

    // Per-channel data availability signals (SPSC channels + MPSC).
    // Each semaphore has max count = 1 to prevent unbounded accumulation.
    // If signaled while full, SemaphoreFullException is caught and ignored.
    private readonly SemaphoreSlim[] _dataAvailable;

    // Backpressure instrumentation
    private long _mpscSpillovers;
    /// <summary>
    /// Incremented only by the dropping strategies; the backpressure path counts under
    /// _backpressureWaits instead.
    /// </summary>
    private long _mpscOverflows;
    private long _messagesDropped;
    private long _backpressureWaits;

    /// <summary>
    /// Initializes a new instance of <see cref="FireChannelPool"/>. The
    /// <paramref name="options"/> are copied and validated up front so the pool
    /// is unaffected by any later mutation of the caller's instance.
    /// </summary>
    public FireChannelPool(FireChannelPoolOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Copy + validate: protects against post-construction mutation, and
        // fails fast on bad config rather than failing later in the ring buffers.
        _options = new FireChannelPoolOptions
        {
            SpscChannels = options.SpscChannels,
            SpscCapacity = options.SpscCapacity,
            MpscCapacity = options.MpscCapacity,
            MaxBatchSize = options.MaxBatchSize,
            OverflowStrategy = options.OverflowStrategy,
        };
        // Validation runs on the copy, so the checked values are exactly the ones the buffers are
        // built with.
        _options.Validate();

        _spscChannels = new SPSCRingBuffer[_options.SpscChannels];
        for (int i = 0; i < _options.SpscChannels; i++)
            _spscChannels[i] = new SPSCRingBuffer(_options.SpscCapacity);

        _mpscChannel = new MPSCRingBuffer(_options.MpscCapacity);
        // Starts at zero permits: producers waiting on it block until a drain releases as many
        // permits as messages it removed, capped at MpscCapacity.
        _backpressure = new SemaphoreSlim(0, _options.MpscCapacity);

        // The MPSC signal uses the index one past the last SPSC channel, e.g. 4 SPSC channels give
        // signals 0-3 plus MPSC at 4.
        var totalChannels = _options.SpscChannels + 1; // SPSC channels + 1 MPSC
        _dataAvailable = new SemaphoreSlim[totalChannels];
        for (int i = 0; i < totalChannels; i++)
            _dataAvailable[i] = new SemaphoreSlim(0, 1);

        _nextExclusiveIndex = 0;
    }

    /// <summary>
    /// Enqueues a message for asynchronous dispatch. If the calling thread has an
    /// assigned SPSC partition, writes go directly to that channel (zero contention).
    /// New threads atomically claim a slot and fall back to MPSC when slots are exhausted.
    /// Overflow strategy determines behavior when the MPSC channel is also full.
    /// </summary>
    /// <param name="message">The message to dispatch. Must not be null.</param>
    /// <param name="cancellationToken">
    /// Token used to cancel pending backpressure retries. Propagates through
    /// to the backpressure slow path; has no effect on the fast path.
    /// </param>
    /// <returns>
    /// A completed <see cref="ValueTask"/> when the message was accepted synchronously
    /// (the common case); otherwise an awaitable <see cref="ValueTask"/> for the
    /// backpressure path so the caller can ride out transient MPSC pressure.
    /// </returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ValueTask EnqueueAsync(object message, CancellationToken cancellationToken = default)
    {
        // Null is rejected up front because the drain side calls GetType on every message.
        ArgumentNullException.ThrowIfNull(message);

        // Fast path: this thread already has an SPSC slot assigned
        if (_threadSpscIndex.Value > 0 && _threadSpscIndex.Value - 1 < _spscChannels.Length)
        {
            var spscIndex = _threadSpscIndex.Value - 1;
            if (_spscChannels[spscIndex].TryEnqueue(message))
            {
                SignalChannel(spscIndex);
                return ValueTask.CompletedTask;
            }
            // SPSC channel full — fall through to MPSC
            Interlocked.Increment(ref _mpscSpillovers);
        }
        else if (_threadSpscIndex.Value == 0)
        {
            // First call from this thread — atomically claim an SPSC slot
            var claimed = Interlocked.Increment(ref _nextExclusiveIndex) - 1;
            // Slots are never returned, so once SpscChannels threads have claimed one, every later
            // thread routes via MPSC for its lifetime, even after earlier threads exit.
            if (claimed < _options.SpscChannels)
            {
                // Stored before the enqueue attempt so a full channel still leaves the thread
                // bound to its slot for later calls.
                _threadSpscIndex.Value = claimed + 1; // 1-based: slot N stored as N+1
                if (_spscChannels[claimed].TryEnqueue(message))
                {
                    SignalChannel(claimed);
                    return ValueTask.CompletedTask;
                }
                // SPSC channel full — fall through to MPSC
                Interlocked.Increment(ref _mpscSpillovers);
            }
            else
            {
                // No SPSC slots available — all go to MPSC
                _threadSpscIndex.Value = -1;
            }
        }

        // MPSC fallback — shared by all threads that couldn't use SPSC
        if (_mpscChannel.TryEnqueue(message))
        {
            // Signalling after the write lets the woken worker find the message; signalling first
            // could wake it to an empty channel and a 50 ms timeout wait.
            SignalChannel(_spscChannels.Length); // MPSC channel
            return ValueTask.CompletedTask;
        }

        // Reached by threads marked -1 and by SPSC spillovers alike once the shared MPSC is full.
        return HandleOverflow(message, cancellationToken);
    }

    /// <summary>
    /// Drains up to <paramref name="destination"/>.Length messages across all channels
    /// into a contiguous span. Drains SPSC channels first, then MPSC.
    /// Messages are written back-to-back in the destination span.
    /// </summary>
    /// <returns>The number of messages actually written to <paramref name="destination"/>.</returns>
    public int DrainBatch(Span<object> destination)
    {
        // Channels are drained in index order, so a busy low-index channel can fill the whole
        // batch and leave later channels for the next call.
        var totalDrained = 0;

        // Drain SPSC channels first (exclusive producer, faster)
        for (int i = 0; i < _spscChannels.Length && totalDrained < destination.Length; i++)
        {
            var drained = _spscChannels[i].DequeueUpTo(destination[totalDrained..]);
            totalDrained += drained;
        }

        // Drain MPSC channel (shared producers)
        if (totalDrained < destination.Length)
        {
            // Only the space left over after the SPSC channels is offered to MPSC.
            var drained = _mpscChannel.DequeueUpTo(destination[totalDrained..]);
            if (drained > 0)
            {
                if (_options.OverflowStrategy == FireOverflowStrategy.Backpressure)
                {
                    // One permit per freed slot wakes that many blocked producers; the catch
                    // covers releases beyond MpscCapacity when no one was waiting.
                    try { _backpressure.Release(drained); }
                    catch (SemaphoreFullException) { /* Already full, not an error */ }
                }
                totalDrained += drained;
            }
        }

        return totalDrained;
    }

    /// <summary>
    /// Drains up to <paramref name="destination"/>.Length messages from a
    /// single channel into a contiguous span. Lets per-channel workers avoid
    /// busy-waiting across every channel on every iteration.
    /// Valid <paramref name="channelIndex"/> range: [0, <see cref="ChannelCount"/>).
    /// The last index (<c>ChannelCount - 1</c>) is reserved for the MPSC fallback.
    /// </summary>
    /// <returns>The number of messages actually written to <paramref name="destination"/>.</returns>
    public int DrainChannel(int channelIndex, Span<object> destination)
    {
        // Upper bound is inclusive because the index equal to the SPSC count means the MPSC
        // channel.
        if (channelIndex < 0 || channelIndex > _spscChannels.Length)
            throw new ArgumentOutOfRangeException(nameof(channelIndex));

        if (channelIndex == _spscChannels.Length)
        {
            // MPSC channel — shared producers.
            var drained = _mpscChannel.DequeueUpTo(destination);
            // Same permit release as DrainBatch; without it backpressured producers would wait on
            // the semaphore forever.
            if (drained > 0 && _options.OverflowStrategy == FireOverflowStrategy.Backpressure)
            {
                try { _backpressure.Release(drained); }
                catch (SemaphoreFullException) { /* already at capacity */ }
            }
            return drained;
        }

        // SPSC drains release no backpressure permits because SPSC overflow spills to MPSC instead
        // of waiting.
        return _spscChannels[channelIndex].DequeueUpTo(destination);
    }

    /// <summary>Signals that data is available on the given channel.</summary>
    /// <remarks>
    /// Each semaphore has max count = 1. If already signaled (count at max),
    /// SemaphoreFullException is caught and silently ignored — the existing
    /// signal is sufficient to wake the worker.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SignalChannel(int channelIndex)
    {
        try
        {
            // Max count 1 coalesces many enqueues into one wake-up; the worker then drains a full
            // batch, so no signal per message is needed.
            _dataAvailable[channelIndex].Release();
        }
        catch (SemaphoreFullException)
        {
            // Already at max count — worker is already signaled, no action needed
        }
    }

    /// <summary>
    /// Waits for data to become available on the given channel, with a timeout.
    /// Consumes one pending signal from the semaphore. Returns <c>true</c> if
    /// signaled before the timeout, <c>false</c> on timeout.
    /// </summary>
    /// <remarks>
    /// SemaphoreSlim wakes the waiting worker on signal rather than polling on a timer.
    /// </remarks>
    public Task<bool> WaitForDataAsync(int channelIndex, int millisecondsTimeout, CancellationToken ct)
    {
        // A cancelled token faults the returned task with OperationCanceledException rather than
        // returning false.
        return _dataAvailable[channelIndex].WaitAsync(millisecondsTimeout, ct);
    }

    /// <summary>
    /// Total number of channels (SPSC + MPSC) exposed to the drain loop.
    /// Use this in the service to size the per-channel task array.
    /// </summary>
    public int ChannelCount => _spscChannels.Length + 1;

    /// <summary>Approximate message count across all channels (SPSC + MPSC) via O(1) counter reads.</summary>
    public int ApproximateCount
    {
        // Sums per-channel counts read at different moments, so under concurrent traffic the total
        // is approximate and can be off in either direction.
        get
        {
            var total = 0;
            for (int i = 0; i < _spscChannels.Length; i++)
                total += _spscChannels[i].Count;
            total += _mpscChannel.Count;
            return total;
        }
    }

    /// <summary>Number of times an SPSC channel overflowed and spilled to MPSC.</summary>
    public long MpscSpillovers => Interlocked.Read(ref _mpscSpillovers);
    /// <summary>Number of times the MPSC channel was full.</summary>
    public long MpscOverflows => Interlocked.Read(ref _mpscOverflows);
    /// <summary>Total messages lost to a dropping overflow strategy.</summary>
    public long MessagesDropped => Interlocked.Read(ref _messagesDropped);
    /// <summary>Total times a producer entered the <see cref="FireOverflowStrategy.Backpressure"/> slow path.</summary>
    public long BackpressureWaits => Interlocked.Read(ref _backpressureWaits);
    /// <summary>Total messages forced through after a publisher spin timeout on the MPSC channel.</summary>
    public long SpinTimeoutLosses => _mpscChannel.SpinTimeoutLosses;

    /// <summary>
    /// Counts entries into the slow path, not messages waited on: one message that loops many times
    /// still adds one.
    /// </summary>
    private async ValueTask EnqueueWithBackpressureAsync(object message, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _backpressureWaits);
        // Brief yield to give the consumer a chance to drain
        await Task.Delay(TimeSpan.FromMicroseconds(Random.Shared.Next(1, 10)), cancellationToken).ConfigureAwait(false);

        // Fast path after small delay
        if (_mpscChannel.TryEnqueue(message))
        {
            SignalChannel(_spscChannels.Length);
            return;
        }

        // Wait for a slot to be released by the consumer
        await _backpressure.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Yield-spin; after 8 yields, wait for the consumer to release
        // another slot before resuming the yield cycle.
        int retryCount = 0;
        // A single permit does not reserve a slot; another producer may take the freed slot first,
        // hence the retry loop.
        while (!_mpscChannel.TryEnqueue(message))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Up to 8 cheap yields per permit before blocking again, e.g. permits gate yield
            // bursts of 0-7 retries then a wait.
            if (retryCount < 8)
            {
                await Task.Yield();
            }
            else
            {
                await _backpressure.WaitAsync(cancellationToken).ConfigureAwait(false);
                // Set to -1 so the increment below brings it back to 0 for a fresh yield cycle.
                retryCount = -1; // Reset for next yield cycle
            }

            retryCount++;
        }

        SignalChannel(_spscChannels.Length);
    }

    /// <summary>Cold-path overflow handling — only reached when both SPSC and MPSC are full.
    /// NOINLINING keeps the hot EnqueueAsync method small enough for JIT inlining.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ValueTask HandleOverflow(object message, CancellationToken cancellationToken)
    {
        switch (_options.OverflowStrategy)
        {
            // Both strategies drop the incoming message here; neither evicts an already queued
            // one.
            case FireOverflowStrategy.DropSilent:
            case FireOverflowStrategy.DropWithWarning:
                // Dropping strategies: the message is discarded and counted
                Interlocked.Increment(ref _mpscOverflows);
                Interlocked.Increment(ref _messagesDropped);
                return ValueTask.CompletedTask;

            // Unknown strategy values fall back to backpressure, so no message is silently lost
            // for them.
            case FireOverflowStrategy.Backpressure:
            default:
                return EnqueueWithBackpressureAsync(message, cancellationToken);
        }
    }

    /// <summary>
    /// Buffers hold no unmanaged resources; only the thread-local and semaphores are disposed.
    /// Calling EnqueueAsync after Dispose throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _threadSpscIndex.Dispose();
        _backpressure.Dispose();
        for (int i = 0; i < _dataAvailable.Length; i++)
            _dataAvailable[i].Dispose();
    }
}
