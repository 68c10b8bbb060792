/*
 * In-process message bus between modules, with three delivery paths. Publish calls every handler
 * subscribed for the message's exact type directly. Send and request write envelopes into a
 * per-module channel, which the module side drains through GetReader. A request parks a
 * TaskCompletionSource in a shared pending table under a fresh Guid, and the reader side later
 * completes it with TryCompleteRequest or TryCompleteRequestDynamic, or fails it with
 * TryFailRequest. ConfigureModuleChannel must run before a channel is first created, since a
 * channel that already exists keeps its shape until ResetModuleChannel replaces it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Channels;

namespace Dispatch.Modules;

internal sealed class ModuleBus : IModuleBus
{
    /// <summary>
    /// Maps each message type to its subscriptions keyed by Id. Each Subscription holds the same
    /// inner dictionary, so Dispose can remove itself.
    /// </summary>
    private readonly ConcurrentDictionary<Type, ConcurrentDictionary<Guid, Subscription>> _subscriptions = new();
    private readonly ConcurrentDictionary<string, Channel<Envelope>> _moduleChannels = new();
    /// <summary>
    /// Keeps configured bounds so that a channel created lazily or after a reset still gets them.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Capacity, BoundedChannelFullMode FullMode)> _channelConfigs = new();
    /// <summary>
    /// Stores the response type so the untyped completion can be finished through a generic helper.
    /// Stores the target module so FailModulePendingRequests can find requests by module.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (Type ResponseType, object Completion, string TargetModule)> _pendingRequests = new();
    /// <summary>
    /// Holds one bound generic helper delegate per response type, so reflection runs only once per
    /// type. The cache is static and shared across all bus instances.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Action<object, object>> s_trySetResultCache = new();
    private static readonly ConcurrentDictionary<Type, Action<object, Exception>> s_trySetExceptionCache = new();

    internal void ConfigureModuleChannel(string moduleName, int capacity, BoundedChannelFullMode fullMode)
    {
        // Stores the config first so that a later lazy GetOrCreateChannel sees it. GetOrAdd leaves
        // an existing channel untouched.
        _channelConfigs[moduleName] = (capacity, fullMode);
        _moduleChannels.GetOrAdd(moduleName, static (_, s) => CreateChannel(s.Capacity, s.FullMode), (Capacity: capacity, FullMode: fullMode));
    }

    private static Channel<Envelope> CreateChannel(int capacity, BoundedChannelFullMode fullMode)
    {
        // A capacity of zero or less gives an unbounded channel and ignores fullMode. For example,
        // capacity 0 with DropOldest yields an unbounded channel.
        return capacity > 0
            ? Channel.CreateBounded<Envelope>(new BoundedChannelOptions(capacity)
            {
                FullMode = fullMode,
                SingleReader = false,
                SingleWriter = false
            })
            : Channel.CreateUnbounded<Envelope>(new UnboundedChannelOptions
            {
                SingleReader = false,
                SingleWriter = false
            });
    }

    private Channel<Envelope> GetOrCreateChannel(string moduleName)
    {
        // Passes this as state to a static lambda, which avoids a closure. Under contention the
        // factory may run twice, but only one channel is kept.
        return _moduleChannels.GetOrAdd(moduleName, static (n, self) =>
        {
            if (self._channelConfigs.TryGetValue(n, out var config))
            {
                return CreateChannel(config.Capacity, config.FullMode);
            }

            return Channel.CreateUnbounded<Envelope>(new UnboundedChannelOptions
            {
                SingleReader = false,
                SingleWriter = false
            });
        }, this);
    }

    public async Task PublishAsync<TMessage>(TMessage message, CancellationToken ct)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);

        // Matches the exact type only, so subscribers to a base type are not called. With no
        // subscribers the call returns at once.
        if (!_subscriptions.TryGetValue(typeof(TMessage), out var bucket))
        {
            return;
        }

        List<Task> pending = [];
        foreach (var s in bucket.Values)
        {
            // Turns a synchronous throw into a faulted task so the remaining handlers still run.
            // WhenAll rethrows after all of them finish.
            try
            {
                pending.Add(s.Handler(message, ct));
            }
            catch (Exception ex)
            {
                pending.Add(Task.FromException(ex));
            }
        }

        await Task.WhenAll(pending).ConfigureAwait(false);
    }

    public async Task SendAsync<TMessage>(string targetModule, TMessage message, CancellationToken ct)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetModule);

        // Sending to a module with no channel yet creates one, so messages queue until a reader
        // appears. On a full bounded channel in Wait mode, the write waits for room or ct.
        var channel = GetOrCreateChannel(targetModule);
        var writer = channel.Writer;

        await writer.WriteAsync(new Envelope(
            Kind: EnvelopeKind.Send,
            MessageType: typeof(TMessage),
            Message: message,
            TraceParent: System.Diagnostics.Activity.Current?.Id), ct).ConfigureAwait(false);
    }

    public async Task<TResponse> RequestAsync<TRequest, TResponse>(
        string targetModule,
        TRequest request,
        CancellationToken ct)
        where TRequest : class
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetModule);

        var requestId = Guid.NewGuid();
        // Keeps the awaiting caller from running inline on the thread that completes the task,
        // such as the module's reader loop.
        var tcs = new TaskCompletionSource<TResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Registers the entry before the write, so a fast reply can already find it.
        _pendingRequests[requestId] = (typeof(TResponse), tcs, targetModule);

        // Cancellation only cancels the awaited task. The envelope may already be queued, and the
        // module may still process it.
        var reg = ct.Register(() =>
        {
            tcs.TrySetCanceled(ct);
        });

        try
        {
            var channel = GetOrCreateChannel(targetModule);
            var writer = channel.Writer;
            var envelope = new Envelope(
                Kind: EnvelopeKind.Request,
                MessageType: typeof(TRequest),
                Message: request,
                RequestId: requestId,
                ResponseType: typeof(TResponse),
                TraceParent: System.Diagnostics.Activity.Current?.Id);

            try
            {
                await writer.WriteAsync(envelope, ct).ConfigureAwait(false);
            }
            catch (ChannelClosedException)
            {
                tcs.TrySetException(new InvalidOperationException($"Module '{targetModule}' is not running; the request could not be delivered."));
            }

            // Waits for a reply, a failure or cancellation, with no timeout other than ct.
            var result = await tcs.Task.ConfigureAwait(false);
            await reg.DisposeAsync().ConfigureAwait(false);
            _ = _pendingRequests.TryRemove(requestId, out _);
            return result;
        }
        catch
        {
            // Releases the cancellation registration on failure or cancellation before rethrowing.
            await reg.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Runs on every exit path, so finished requests never linger in the pending table.
            _ = _pendingRequests.TryRemove(requestId, out _);
        }
    }

    public IDisposable Subscribe<TMessage>(
        string moduleName,
        Func<TMessage, CancellationToken, Task> handler)
        where TMessage : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleName);
        ArgumentNullException.ThrowIfNull(handler);

        // Creates a bucket on first subscribe. Buckets are never removed, even when empty.
        var bucket = _subscriptions.GetOrAdd(
            typeof(TMessage),
            _ => new ConcurrentDictionary<Guid, Subscription>());

        var subscription = new Subscription(
            moduleName,
            (msg, ct) => handler((TMessage)msg, ct),
            bucket);

        _ = bucket.TryAdd(subscription.Id, subscription);
        return subscription;
    }

    internal ChannelReader<Envelope> GetReader(string moduleName)
    {
        // Creates the channel if it is missing, so a reader can start before any sender.
        return GetOrCreateChannel(moduleName).Reader;
    }

    internal bool TryCompleteRequest<TResponse>(Guid requestId, TResponse response)
    {
        // Completes only when TResponse is exactly the requester's type. Otherwise it returns
        // false and the request stays pending.
        if (_pendingRequests.TryGetValue(requestId, out var entry)
            && entry.Completion is TaskCompletionSource<TResponse> typed)
        {
            return typed.TrySetResult(response);
        }
        return false;
    }

    internal bool TryCompleteRequestDynamic(Guid requestId, object response)
    {
        if (!_pendingRequests.TryGetValue(requestId, out var entry))
        {
            return false;
        }

        // For example, a string response type builds TrySetResultHelper<string> once and reuses it
        // for later string replies. A response not castable to that type throws inside the helper.
        var trySetResult = s_trySetResultCache.GetOrAdd(entry.ResponseType, static (rt) =>
            typeof(ModuleBus).GetMethod(
                nameof(TrySetResultHelper),
                BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(rt)
                .CreateDelegate<Action<object, object>>());
        trySetResult(entry.Completion, response);

        // Returns true whenever the entry exists, even if the task had already completed or been
        // canceled.
        return true;
    }

    internal bool TryFailRequest(Guid requestId, Exception exception)
    {
        if (!_pendingRequests.TryGetValue(requestId, out var entry))
        {
            return false;
        }

        // Uses the same per-type delegate caching as TryCompleteRequestDynamic.
        var trySetException = s_trySetExceptionCache.GetOrAdd(entry.ResponseType, static (rt) =>
            typeof(ModuleBus).GetMethod(
                nameof(TrySetExceptionHelper),
                BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(rt)
                .CreateDelegate<Action<object, Exception>>());
        trySetException(entry.Completion, exception);

        return true;
    }

    private static void TrySetResultHelper<T>(object tcs, object response)
        => ((TaskCompletionSource<T>)tcs).TrySetResult((T)response);

    private static void TrySetExceptionHelper<T>(object tcs, Exception ex)
        => ((TaskCompletionSource<T>)tcs).TrySetException(ex);

    internal void FailModulePendingRequests(string moduleName, Exception ex)
    {
        // Enumeration tolerates concurrent changes. Matching is ordinal and case-sensitive.
        // Entries are failed here but removed by RequestAsync's finally.
        foreach (var (requestId, entry) in _pendingRequests)
        {
            if (string.Equals(entry.TargetModule, moduleName, StringComparison.Ordinal))
            {
                _ = TryFailRequest(requestId, ex);
            }
        }
    }

    internal void CompleteModuleChannel(string moduleName, Exception? fault = null)
    {
        if (_moduleChannels.TryGetValue(moduleName, out var channel))
        {
            // Readers can drain the remaining items and then see completion, or the fault if one
            // is given. Later writes throw ChannelClosedException. Calling this twice or for an
            // unknown module has no effect.
            _ = channel.Writer.TryComplete(fault);
        }
    }

    internal void ResetModuleChannel(string moduleName)
    {
        // Discards the old channel together with any unread envelopes. The replacement is built
        // from the stored config, so the module can run again.
        _ = _moduleChannels.TryRemove(moduleName, out _);
        _ = GetOrCreateChannel(moduleName);
    }

    internal enum EnvelopeKind
    {
        Publish = 0,
        Send = 1,
        Request = 2
    }

    /// <summary>
    /// RequestId and ResponseType are set only on Request envelopes.
    /// </summary>
    internal sealed record Envelope(
        EnvelopeKind Kind,
        Type MessageType,
        object Message,
        Guid? RequestId = null,
        Type? ResponseType = null,
        string? TraceParent = null);

    private sealed class Subscription : IDisposable
    {
        private readonly ConcurrentDictionary<Guid, Subscription> _bucket;

        public Subscription(
            string moduleName,
            Func<object, CancellationToken, Task> handler,
            ConcurrentDictionary<Guid, Subscription> bucket)
        {
            _bucket = bucket;
            Id = Guid.NewGuid();
            ModuleName = moduleName;
            Handler = handler;
        }

        public Guid Id { get; }
        public string ModuleName { get; }
        public Func<object, CancellationToken, Task> Handler { get; }

        /// <summary>
        /// Removing an Id that is already gone does nothing, so repeated Dispose calls are
        /// harmless.
        /// </summary>
        public void Dispose()
        {
            _ = _bucket.TryRemove(Id, out _);
        }
    }
}
