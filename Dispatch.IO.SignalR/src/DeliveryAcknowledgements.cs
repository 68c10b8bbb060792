using System.Collections.Concurrent;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Tracks in-flight acknowledged deliveries.
/// </summary>
/// <remarks>
/// Singleton. <c>RouteAsync</c> registers the delivery id, sends, and waits; the hub's
/// <c>Ack</c> completes it. If the consumer's connection drops while a delivery is pending, the
/// pending delivery is failed rather than left to time out — a closed connection cannot
/// acknowledge, and waiting the full timeout for a certainty is wasteful.
/// </remarks>
public sealed class DeliveryAcknowledgements
{
    private readonly ConcurrentDictionary<string, Pending> _pending =
        new(StringComparer.Ordinal);

    public int InFlight => _pending.Count;

    /// <summary>Registers a delivery and returns the task that completes when it is acknowledged.</summary>
    public Task Expect(string deliveryId, string connectionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deliveryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);

        // RunContinuationsAsynchronously keeps the producer's continuation off the hub thread that
        // calls Acknowledge or FailConnection.
        var pending = new Pending(
            connectionId,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

        // The indexer overwrites an existing entry with the same id, orphaning the earlier task;
        // callers rely on unique ids.
        _pending[deliveryId] = pending;
        return pending.Completion.Task;
    }

    /// <summary>
    /// Completes a pending delivery. Returns silently for an unknown id — the hub cannot tell an
    /// acknowledgement that arrived after its delivery timed out from a genuinely bogus one.
    /// </summary>
    public void Acknowledge(string deliveryId)
    {
        if (string.IsNullOrWhiteSpace(deliveryId)) return;

        // TryRemove before completing means only one of Acknowledge, Forget or FailConnection wins
        // for a given id.
        if (_pending.TryRemove(deliveryId, out var pending))
            pending.Completion.TrySetResult();
    }

    /// <summary>Removes a delivery that timed out. Safe to call for an unknown id.</summary>
    public void Forget(string deliveryId)
    {
        if (string.IsNullOrWhiteSpace(deliveryId)) return;
        _pending.TryRemove(deliveryId, out _);
    }

    /// <summary>
    /// Fails every pending delivery addressed to <paramref name="connectionId"/>. Called when that
    /// connection drops, so a producer waiting on an ack from a dead socket learns immediately
    /// instead of at timeout.
    /// </summary>
    public int FailConnection(string connectionId, Exception reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        if (string.IsNullOrWhiteSpace(connectionId)) return 0;

        var failed = 0;
        // Enumerating a ConcurrentDictionary while removing from it is allowed; entries added
        // during the loop may or may not be seen.
        foreach (var (id, pending) in _pending)
        {
            if (!string.Equals(pending.ConnectionId, connectionId, StringComparison.Ordinal))
                continue;

            // failed counts only deliveries this call actually removed and faulted, not ones
            // already taken by a concurrent Acknowledge.
            if (_pending.TryRemove(id, out var removed)
                && removed.Completion.TrySetException(reason))
            {
                failed++;
            }
        }
        return failed;
    }

    private readonly record struct Pending(string ConnectionId, TaskCompletionSource Completion);
}
