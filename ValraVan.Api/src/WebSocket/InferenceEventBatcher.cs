using System.Collections.Concurrent;
using System.Diagnostics;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using Dispatch.IO;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Buffers <c>text_delta</c> tokens per <c>(focusKey, agentId, runId)</c> so the
/// SSE stream emits one <em>flush event</em> per 500 ms window of contiguous
/// streaming rather than one event per token.
/// </summary>
internal sealed class InferenceEventBatcher : IInferenceEventBatcher, IDisposable
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(500);

    private readonly IFocusInferenceStore _inferenceStore;
    private readonly IGateway<FocusRealtimeEvent> _realtimeGateway;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    private readonly ConcurrentDictionary<BufferKey, DeltaBuffer> _buffers = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _flushLoop;

    public InferenceEventBatcher(
        IFocusInferenceStore inferenceStore,
        IGateway<FocusRealtimeEvent> realtimeGateway,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _inferenceStore = inferenceStore;
        _realtimeGateway = realtimeGateway;
        _logger = logger;
        _flushLoop = Task.Run(RunFlushLoopAsync);
    }

    /// <inheritdoc />
    public void Buffer(string focusKey, string agentId, string? runId, string? text)
    {
        var key = new BufferKey(focusKey, agentId, runId);
        // The loop repeats only when the buffer it got was sealed. FlushAsync removes a buffer
        // from the map before sealing it, so the next GetOrAdd creates a fresh one.
        while (true)
        {
            var buffer = _buffers.GetOrAdd(key, _ => new DeltaBuffer());
            lock (buffer.Lock)
            {
                // Codex R5 F3 – refuse to append after the buffer has been
                // sealed by FlushAsync. The race window is otherwise
                // 'flush wins, then our Append writes into an orphaned
                // buffer that no future flush will visit'. Retry with a
                // fresh buffer in that case.
                if (buffer.IsSealed) continue;

                // Codex R2 M3 – size cap to prevent OOM if the persistence
                // layer is wedged. 64 KiB per buffer is well above any
                // legitimate inter-flush token volume.
                // Once the cap is reached, additional tokens are
                // dropped — the wire still progresses via subsequent
                // non-delta events.
                if (text is not null && buffer.Text.Length < MaxBufferSize)
                    buffer.Text.Append(text);
                // The timestamp moves even when the text is null or dropped, so the entry carries
                // the time of the last Buffer call.
                buffer.LastTimestamp = DateTime.UtcNow;
            }
            break;
        }
    }

    /// <summary>
    /// The cap is checked before appending and counts UTF-16 chars, not bytes. With 65,535 chars
    /// held, a 100-char fragment is still appended, giving 65,635.
    /// </summary>
    private const int MaxBufferSize = 64 * 1024;

    /// <summary>
    /// Atomically removes and returns the buffered text for the given key
    /// (if any), then appends the event and broadcasts it. The atomic
    /// remove is critical: without it, a flush concurrent with a
    /// fire-and-forget Buffer, and a non-delta event from the same
    /// recorder, could produce two 'text_delta' wire events that surface
    /// to the UI as duplicated streaming. The remove-and-seal is
    /// performed under the per-buffer lock so a concurrent Buffer either
    /// appends before the seal (and is picked up) or sees the seal and
    /// retries with a fresh buffer (Codex R7 F13).
    /// </summary>
    public async Task FlushAsync(string focusKey, string agentId, string? runId)
    {
        // Declared outside the try so the persistence step below can use it.
        InferenceEventEntry entry;
        try
        {
            var key = new BufferKey(focusKey, agentId, runId);
            // Removing the key before taking the lock lets only one of two concurrent flushes own
            // a given buffer, so the same text is never persisted twice.
            if (!_buffers.TryRemove(key, out var buffer)) return;
            string text;
            DateTime timestamp;
            lock (buffer.Lock)
            {
                // Seal under the lock: any Buffer that grabbed the
                // DeltaBuffer reference before this point will see
                // IsSealed = true on its next contested write and
                // retry against a fresh bucket. Combined with the
                // TryRemove above, this closes the Buffer-after-flush
                // race window deterministically (Codex R7 F13).
                buffer.IsSealed = true;
                // An empty buffer is still removed and sealed, and nothing is stored or announced
                // for it.
                if (buffer.Text.Length == 0) return;
                text = buffer.Text.ToString();
                timestamp = buffer.LastTimestamp;
            }

            // Codex R7 F15: capture OTel correlation at flush time.
            var ambient = Activity.Current;
            entry = new InferenceEventEntry
            {
                AgentId = agentId,
                EventType = "text_delta",
                Text = text,
                Timestamp = timestamp,
                OtelTraceId = ambient?.TraceId.ToHexString(),
                OtelSpanId = ambient?.SpanId.ToHexString(),
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error flushing inference buffer for {FocusKey}/{AgentId}", focusKey, agentId);
            return;
        }

        // Persistence and broadcast are sequenced OUTSIDE the lock so a
        // slow store write can't hold up unrelated Buffer / Flush calls
        // for the same channel.
        try
        {
            await _inferenceStore.AppendAsync(focusKey, agentId, entry).ConfigureAwait(false);
            // The entry is always appended to the agent stream, and to the run stream only when a
            // run id was given.
            if (runId is not null)
                await _inferenceStore.AppendToRunAsync(focusKey, agentId, runId, entry).ConfigureAwait(false);
            await _realtimeGateway.RouteAsync(
                new FocusRealtimeEvent("inference_event", focusKey, new { }), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error flushing inference buffer for {FocusKey}/{AgentId}", focusKey, agentId);
        }
    }

    private async Task RunFlushLoopAsync()
    {
        using var timer = new PeriodicTimer(FlushInterval);
        try
        {
            // Flushes run one after another, so a slow store delays the next tick.
            while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                // The snapshot means keys added during this pass wait for the next tick. Keys
                // flushed elsewhere meanwhile just return early.
                foreach (var key in _buffers.Keys.ToArray())
                {
                    try
                    {
                        await FlushAsync(key.FocusKey, key.AgentId, key.RunId).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error in periodic inference flush for {FocusKey}/{AgentId}", key.FocusKey, key.AgentId);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Graceful shutdown
            return;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        try { _cts.Cancel(); } catch (ObjectDisposedException) { /* best-effort */ }
        // Text still buffered once the loop stops is not flushed here.
        try { _flushLoop.Wait(TimeSpan.FromSeconds(5)); } catch { /* best-effort */ }
        try { _cts.Dispose(); } catch (ObjectDisposedException) { /* best-effort */ }
    }

    /// <summary>
    /// Record struct equality makes a null RunId its own key, separate from every run.
    /// </summary>
    private readonly record struct BufferKey(string FocusKey, string AgentId, string? RunId);

    private sealed class DeltaBuffer
    {
        public readonly System.Text.StringBuilder Text = new();
        public readonly object Lock = new();
        public DateTime LastTimestamp;
        // Codex R5 F3: seal flag flipped by FlushAsync; Buffer observes
        // it under the same lock and retries with a fresh DeltaBuffer.
        public bool IsSealed;
    }
}
