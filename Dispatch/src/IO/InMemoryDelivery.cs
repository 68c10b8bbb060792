/*
 * Delivers messages in-process to subscribers picked by message type and a dotted routing-key
 * pattern. Subscribe registers a Subscriber under _gate and starts its readers; DeliverAsync
 * chooses targets under the same lock and writes to their channels after releasing it. Handlers
 * run on reader tasks, never on the caller's thread, so DeliverAsync completes before any handler
 * runs. The subscriber list and the per-group turn counters are shared state guarded by _gate.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Dispatch.IO;

/// <summary>
/// In-process delivery shared by the in-memory transports. A message goes to every subscriber
/// group whose type and routing-key pattern accept it; within a named group (queue) one member
/// takes it, in turn. Each subscriber reads from its own channel with up to PrefetchCount handlers
/// in flight; a handler's exception is logged and the message dropped.
/// </summary>
internal sealed class InMemoryDelivery(ILogger logger) : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly List<Subscriber> _subscribers = [];
    /// <summary>
    /// Per-group delivery counter used to rotate among a queue's members; it is never reset when
    /// members leave.
    /// </summary>
    private readonly Dictionary<string, int> _turns = new(StringComparer.Ordinal);

    public ISubscription Subscribe<TMessage>(
        string? group, string? pattern, int prefetch, Func<TMessage, CancellationToken, Task> handler)
    {
        // Wraps the typed handler so one channel of object can serve any message type; a prefetch
        // of 0 or less still gets one reader.
        var sub = new Subscriber(this, group, pattern, m => m is TMessage, (m, ct) => handler((TMessage)m, ct), Math.Max(1, prefetch));
        lock (_gate) _subscribers.Add(sub);
        sub.Start();
        return sub;
    }

    public Task DeliverAsync(object message, string? routingKey)
    {
        var targets = new List<Subscriber>();
        lock (_gate)
        {
            // Subscribers without a group each get their own copy. A named group gets exactly one
            // copy, picked by turn modulo its current accepting members in subscription order:
            // with members A, B and C and a turn of 4, B is picked and the counter becomes 5.
            foreach (var members in _subscribers.Where(s => s.Accepts(message, routingKey)).GroupBy(s => s.Group))
            {
                if (members.Key is null)
                {
                    targets.AddRange(members);
                    continue;
                }

                var list = members.ToList();
                _turns.TryGetValue(members.Key, out var turn);
                targets.Add(list[turn % list.Count]);
                _turns[members.Key] = turn + 1;
            }
        }

        foreach (var target in targets)
            target.Enqueue(message);
        return Task.CompletedTask;
    }

    /// <summary>True when <paramref name="key"/> matches <paramref name="pattern"/> (<c>*</c> one word, <c>#</c> zero or more).</summary>
    internal static bool TopicMatches(string pattern, string key)
        => Match(pattern.Split('.'), 0, key.Split('.'), 0);

    /// <summary>
    /// Walks pattern and key word by word. A # tries every possible number of skipped key words, so
    /// "a.#" matches "a" and "a.b.c", while "a.*" needs exactly one more word and rejects "a".
    /// </summary>
    private static bool Match(string[] p, int i, string[] k, int j)
    {
        if (i == p.Length) return j == k.Length;
        if (p[i] == "#")
        {
            for (var skip = j; skip <= k.Length; skip++)
                if (Match(p, i + 1, k, skip)) return true;
            return false;
        }

        return j < k.Length && (p[i] == "*" || string.Equals(p[i], k[j], StringComparison.Ordinal)) && Match(p, i + 1, k, j + 1);
    }

    public async ValueTask DisposeAsync()
    {
        Subscriber[] all;
        // Copies the list because UnsubscribeAsync removes each subscriber from it while the loop
        // runs.
        lock (_gate) all = [.. _subscribers];
        foreach (var sub in all)
            await sub.UnsubscribeAsync().ConfigureAwait(false);
    }

    private void Remove(Subscriber sub)
    {
        lock (_gate) _subscribers.Remove(sub);
    }

    private sealed class Subscriber(
        InMemoryDelivery owner, string? group, string? pattern, Func<object, bool> accepts,
        Func<object, CancellationToken, Task> handler, int prefetch) : ISubscription
    {
        private readonly Channel<object> _channel = Channel.CreateUnbounded<object>();
        private readonly CancellationTokenSource _cts = new();
        private Task[] _readers = [];

        public string SubscriptionId { get; } = Guid.NewGuid().ToString("N");
        public string? Group => group;

        public bool Accepts(object message, string? key)
            => accepts(message) && (key is null || pattern is null || TopicMatches(pattern, key));

        /// <summary>
        /// The channel is unbounded, so the write succeeds until the writer is completed; after
        /// unsubscribe the message is dropped.
        /// </summary>
        public void Enqueue(object message) => _channel.Writer.TryWrite(message);

        /// <summary>
        /// Starts prefetch readers on the same channel, so up to that many messages are handled at
        /// once and their order is not kept.
        /// </summary>
        public void Start() =>
            _readers = Enumerable.Range(0, prefetch).Select(_ => Task.Run(ReadAsync)).ToArray();

        private async Task ReadAsync()
        {
            try
            {
                await foreach (var message in _channel.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
                {
                    try
                    {
                        await handler(message, _cts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!_cts.IsCancellationRequested)
                    {
                        owner.LogHandlerFailure(ex, message, SubscriptionId);
                    }
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Removes the subscriber first so no new deliveries pick it, then completes and cancels
        /// the channel and waits for its readers; queued messages that are still unread once
        /// cancellation is seen are not handled.
        /// </summary>
        public async Task UnsubscribeAsync(CancellationToken ct = default)
        {
            owner.Remove(this);
            _channel.Writer.TryComplete();
            await _cts.CancelAsync().ConfigureAwait(false);
            await Task.WhenAll(_readers).WaitAsync(ct).ConfigureAwait(false);
        }
    }

    private void LogHandlerFailure(Exception ex, object message, string subscriptionId)
        => logger.LogError(ex, "In-memory bus handler failed for {MessageType} on subscription {SubscriptionId}",
            message.GetType().Name, subscriptionId);
}
