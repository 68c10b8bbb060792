using Dispatch.Telemetry;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dispatch;

/// <summary>
/// Background service that drains fire-and-forget messages from the channel pool
/// and dispatches them to registered handlers. Pre-reads batches,
/// groups by runtime type, dispatches handler-outer/message-inner, with per-group DI scopes.
/// </summary>
public sealed partial class DispatchBackgroundService : BackgroundService
{
    /// <summary>
    /// Upper bound on how long shutdown waits for queued fire-and-forget messages
    /// to finish dispatching. Messages still pending when the grace window
    /// elapses are abandoned (logged as a warning) rather than blocking the host
    /// shutdown indefinitely.
    /// </summary>
    public static readonly TimeSpan DrainGracePeriod = TimeSpan.FromSeconds(5);

    private readonly FireChannelPool _pool;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IFireDispatcher _dispatcher;
    private readonly ILogger<DispatchBackgroundService> _logger;
    private readonly int _batchSize;
    private readonly TimeSpan _drainGracePeriod;
    /// <summary>
    /// Caps concurrently running partition tasks across all channel workers at the processor count;
    /// shutdown reacquires every permit to know all are done.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(Environment.ProcessorCount, Environment.ProcessorCount);

    /// <summary>
    /// Token for main-loop batch dispatch; cancelled one grace period after the host stops,
    /// so drained and in-flight groups get the same window as queued messages.
    /// </summary>
    private readonly CancellationTokenSource _dispatchCts = new();

    // Telemetry drain: non-blocking CAS - if contended, skip this cycle
    private int _telemetryDrainFlag;

    /// <summary>
    /// Initializes a new instance of <see cref="DispatchBackgroundService"/>. Registered as
    /// a hosted service by <c>AddDispatchCore</c>; not intended to be constructed directly.
    /// </summary>
    public DispatchBackgroundService(
        FireChannelPool pool,
        FireChannelPoolOptions options,
        IServiceScopeFactory scopeFactory,
        IFireDispatcher dispatcher,
        ILogger<DispatchBackgroundService> logger)
        : this(pool, options, scopeFactory, dispatcher, logger, DrainGracePeriod) { }

    internal DispatchBackgroundService(
        FireChannelPool pool,
        FireChannelPoolOptions options,
        IServiceScopeFactory scopeFactory,
        IFireDispatcher dispatcher,
        ILogger<DispatchBackgroundService> logger,
        TimeSpan drainGracePeriod)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(scopeFactory);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _pool = pool;
        // Snapshot batch size — subsequent caller mutations of the options
        // instance must not change the worker's batching behavior.
        _batchSize = options.MaxBatchSize;
        _scopeFactory = scopeFactory;
        _dispatcher = dispatcher;
        _logger = logger;
        _drainGracePeriod = drainGracePeriod;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Dedicate one task per channel — each task blocks on the pool's
        // per-channel signal semaphore instead of busy-waiting across every channel.
        var channelCount = _pool.ChannelCount;
        using var dispatchStop = stoppingToken.Register(() => _dispatchCts.CancelAfter(_drainGracePeriod));
        // The last task serves the MPSC channel, matching the pool's index layout.
        var tasks = new Task[channelCount];
        for (int i = 0; i < channelCount; i++)
        {
            var channelIndex = i;
            // Passing stoppingToken to Task.Run means a task cancelled before it starts never runs
            // its grace drain.
            tasks[i] = Task.Run(() => DrainChannelAsync(channelIndex, stoppingToken), stoppingToken);
        }

        // Wait for all drain tasks to finish (which happens when stoppingToken cancels).
        try
        {
            // Each drain task has already run its own grace-period drain before finishing, so
            // per-channel flushing is complete here.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected — drain loops observe stoppingToken and exit via their own
            // catch clauses. A per-task Run can re-surface the cancellation here
            // too; either path is the normal shutdown signal, not an error.
        }

        // Post-drain: wait for running fire-and-forget tasks to complete before
        // host shutdown disposes the DI host (prevents ObjectDisposedException)
        using var drainCts = new CancellationTokenSource(_drainGracePeriod);
        // Acquiring all ProcessorCount permits proves no partition task still holds one, i.e. all
        // in-flight dispatches have ended.
        for (int i = 0; i < Environment.ProcessorCount; i++)
        {
            try
            {
                // Permits acquired here are never released; the service is finishing, so no
                // further partitions are started.
                await _semaphore.WaitAsync(drainCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Grace elapsed with work still running; remaining partitions may then hit
                // disposed services.
                break;
            }
        }

        // Counts messages left in channels only, not partition tasks still running at this point.
        var abandoned = _pool.ApproximateCount;
        if (abandoned > 0)
        {
            LogMessagesAbandonedAtShutdown(abandoned, _drainGracePeriod.TotalSeconds);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message =
        "Fire-and-forget shutdown drain gave up with ~{Abandoned} message(s) still queued " +
        "after a {GraceSeconds}s grace period; they were discarded. " +
        "Raise DrainGracePeriod, or the host shutdown timeout, if this recurs.")]
    private partial void LogMessagesAbandonedAtShutdown(int abandoned, double graceSeconds);

    /// <summary>
    /// Dedicated drain loop for a single channel — blocks on the pool's per-channel
    /// signal semaphore until signaled, avoiding cross-channel busy-waiting. Each
    /// iteration drains up to <see cref="_batchSize"/> messages, pre-reads runtime
    /// types, resolves handlers from a per-group DI scope,
    /// iterates handler-outer/message-inner within each group.
    ///
    /// Shutdown invariant: on cancellation the outer loop exits and a bounded
    /// grace-period drain flushes queued messages (see
    /// <see cref="DrainGracePeriod"/>). The grace period applies only to pending
    /// messages — the loop itself exits immediately.
    /// </summary>
    private async Task DrainChannelAsync(int channelIndex, CancellationToken ct)
    {
        // Reused every cycle per worker; ProcessBatchAsync nulls entries so messages are not kept
        // alive between cycles.
        var batch = new object[_batchSize];
        var partitions = new Dictionary<Type, List<object>>(capacity: 8);

        // Main drain loop — runs until the host cancels stoppingToken.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await DrainOneCycleAsync(channelIndex, batch, partitions, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // DrainOneCycleAsync observed cancellation mid-cycle — exit
                // cleanly. The grace-period drain below still flushes any
                // messages that landed before the cancellation edge.
                partitions.Clear();
                // If the grace window closed before every group started, clearing drops the
                // unstarted messages, so they are lost, not requeued.
                break;
            }
            catch (Exception ex)
            {
                LogWorkerError(channelIndex, ex);
                // Clearing is needed because a failed cycle can leave stale lists that would be
                // dispatched again in the next batch.
                partitions.Clear();
                // Loop continues — don't let one bad batch kill the worker
            }
        }

        // Post-cancellation grace-period drain. Give queued messages the
        // configured grace window to complete; any still pending after that
        // are logged as abandoned (via the post-drain semaphore wait in
        // ExecuteAsync, which reports totals across all channels).
        using var graceCts = new CancellationTokenSource(_drainGracePeriod);
        // A fresh grace window per channel; windows run in parallel with ExecuteAsync's own
        // separate grace timer.
        var graceCt = graceCts.Token;
        while (!graceCt.IsCancellationRequested)
        {
            try
            {
                var count = _pool.DrainChannel(channelIndex, batch);
                if (count == 0)
                    return; // Channel is empty — done.

                // Partitions run under graceCt, so they are cancelled once the window closes even
                // if already started.
                await ProcessBatchAsync(count, batch, partitions, graceCt).ConfigureAwait(false);
                partitions.Clear();
            }
            catch (OperationCanceledException) when (graceCt.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                LogWorkerError(channelIndex, ex);
                partitions.Clear();
            }
        }
    }

    /// <summary>
    /// One drain-and-dispatch cycle for a single channel. On zero messages,
    /// waits on the channel's data-available semaphore (with a 50 ms fallback
    /// timeout). On data, runs the full pre-read, partition, dispatch, and
    /// telemetry drain.
    /// </summary>
    private async Task DrainOneCycleAsync(
        int channelIndex,
        object[] batch,
        Dictionary<Type, List<object>> partitions,
        CancellationToken ct)
    {
        // Drained messages leave the channel before dispatch, so they no longer count in
        // ApproximateCount even if dispatch has not run.
        var count = _pool.DrainChannel(channelIndex, batch);
        if (count == 0)
        {
            // The 50 ms timeout is a safety net in case a signal is missed; it
            // does not add per-enqueue latency because every successful enqueue
            // releases the channel's semaphore and wakes this loop immediately.
            await _pool.WaitForDataAsync(channelIndex, 50, ct).ConfigureAwait(false);
            // Returns after waking without draining, so the loop's next cycle does the drain; a
            // false timeout result is treated the same.
            return;
        }

        await ProcessBatchAsync(count, batch, partitions, _dispatchCts.Token).ConfigureAwait(false);
        partitions.Clear();

        // Non-blocking telemetry drain: at most one worker wins per cycle via CAS.
        if (Interlocked.CompareExchange(ref _telemetryDrainFlag, 1, 0) == 0)
        {
            try
            {
                DispatchTelemetry.DrainIntoMetrics();
            }
            finally
            {
                // Resetting in finally keeps the flag from sticking at 1 if the telemetry drain
                // throws, which would disable it for all workers.
                Volatile.Write(ref _telemetryDrainFlag, 0);
            }
        }
    }

    /// <summary>
    /// Pre-reads runtime types and groups messages into per-type partitions, then
    /// dispatches each partition in its own DI scope with handler-outer/message-inner
    /// per-group semaphore throttling.
    /// </summary>
    private async Task ProcessBatchAsync(int count, object[] batch, Dictionary<Type, List<object>> partitions, CancellationToken ct)
    {
        for (int i = 0; i < count; i++)
        {
            var message = batch[i];
            // Nulled before dispatch, so after this loop the batch array holds no messages.
            batch[i] = null!; // Release the reference so the reused batch array doesn't keep the message alive
            // Grouping is by exact runtime type, so a derived and base type land in separate
            // partitions and scopes.
            var runtimeType = message.GetType();
            if (!partitions.TryGetValue(runtimeType, out var list))
            {
                list = [];
                partitions[runtimeType] = list;
            }
            list.Add(message);
        }

        // Start all groups — semaphore gates concurrent access per handler.
        // Faulted tasks are observed (not fire-and-forget) so handler exceptions aren't lost.
        foreach (var group in partitions)
        {
            // Blocks the drain loop when all permits are held, which throttles draining to
            // dispatch capacity. Cancellation here leaves later groups unstarted.
            await _semaphore.WaitAsync(ct).ConfigureAwait(false);
            // Not awaited: the next drain cycle proceeds while partitions run, and messages of one
            // type may overlap with the next batch's same-type group.
            _ = ProcessPartitionAndReleaseAsync(group.Value, ct)
                .ContinueWith(
                    static (faulted, state) => ((DispatchBackgroundService)state!).LogFireError(faulted.Exception!.GetBaseException()),
                    this,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
        }
    }

    /// <summary>Processes a single type partition in its own DI scope. Scoped services resolve per-group.</summary>
    private async Task ProcessPartitionAndReleaseAsync(List<object> messages, CancellationToken ct)
    {
        try
        {
            // One scope per type group, so scoped services are shared by all messages of that type
            // in this batch but not across batches.
            var scope = _scopeFactory.CreateAsyncScope();
            await using var scopeDisposal = scope.ConfigureAwait(false);
            var provider = scope.ServiceProvider;

            foreach (var msg in messages)
            {
                try
                {
                    // Messages within a group run one after another; a slow message delays the
                    // rest of its group.
                    await _dispatcher.DispatchAsync(msg, provider, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Remaining messages in this group are abandoned once cancellation is seen.
                    return;
                }
                catch (Exception ex)
                {
                    // One failing message is logged and the rest of the group still runs.
                    LogFireError(ex);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Scope disposal cancelled due to shutdown. Do not rethrow, because it is fired and forgotten
        }
        catch (Exception ex)
        {
            LogFireError(ex);
        }
        finally
        {
            // Shutdown can dispose the semaphore while in-flight partition
            // tasks are still releasing their permits — the ObjectDisposedException
            // would otherwise escape as a background task fault. Benign during shutdown.
            try { _semaphore.Release(); }
            catch (ObjectDisposedException) { /* shutdown race — swallow */ }
        }
    }

    public override void Dispose()
    {
        // ExecuteAsync may still be running partition tasks; their Release handles the resulting
        // ObjectDisposedException.
        _semaphore.Dispose();
        _dispatchCts.Dispose();
        base.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Unhandled exception in fire-and-forget dispatch.")]
    private partial void LogFireError(Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "Worker for channel {ChannelIndex} failed with unhandled exception.")]
    private partial void LogWorkerError(int channelIndex, Exception ex);
}
