using System.Collections.Concurrent;

namespace Dispatch;

/// <summary>
/// Runtime registry for dynamically-registered request and send handlers.
/// Implements <see cref="IDynamicHandlerRegistry"/> (registration) and
/// <see cref="IDynamicDispatcher"/> (invocation). Static (source-generated)
/// handlers are not present in this registry; attempting to dynamically invoke
/// a send for a message type that has no dynamic handler throws
/// <see cref="InvalidOperationException"/> rather than silently falling through.
/// </summary>
public sealed class DynamicHandlerRegistry : IDynamicHandlerRegistry, IDynamicDispatcher
{
    /// <summary>
    /// One handler per message type; a later registration for the same type replaces the earlier
    /// one rather than adding a second.
    /// </summary>
    private readonly ConcurrentDictionary<Type, ISendDispatch> _sendHandlers = new();
    private readonly ConcurrentDictionary<Type, IRequestDispatch> _requestHandlers = new();

    /// <summary>
    /// Last registration wins. The returned handle removes only this wrapper, so disposing a
    /// superseded handle leaves the newer handler in place.
    /// </summary>
    public IDisposable RegisterSendHandler<TMessage>(ISendHandler<TMessage> handler)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(handler);

        var wrapper = new SendDispatch<TMessage>(handler);
        // Indexer assignment overwrites silently; no error is raised when a handler already exists
        // for this type.
        _sendHandlers[typeof(TMessage)] = wrapper;

        return new Registration(() =>
        {
            // Only remove if the current registration is still ours — avoids
            // unregistering a different handler that was registered after us.
            _sendHandlers.TryRemove(new KeyValuePair<Type, ISendDispatch>(typeof(TMessage), wrapper));
        });
    }

    /// <summary>
    /// Same last-wins rule as send handlers, keyed by message type only, so TResponse is not part
    /// of the key and is checked at invoke time.
    /// </summary>
    public IDisposable RegisterRequestHandler<TMessage, TResponse>(IRequestHandler<TMessage, TResponse> handler)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(handler);

        var wrapper = new RequestDispatch<TMessage, TResponse>(handler);
        _requestHandlers[typeof(TMessage)] = wrapper;

        return new Registration(() =>
        {
            // Key-and-value removal compares the wrapper instance, so a replacement registered
            // after this one survives this dispose.
            _requestHandlers.TryRemove(new KeyValuePair<Type, IRequestDispatch>(typeof(TMessage), wrapper));
        });
    }

    /// <summary>
    /// A snapshot answer; a concurrent register or dispose can change it before the caller acts on
    /// it.
    /// </summary>
    public bool HasSendHandler(Type messageType) => _sendHandlers.ContainsKey(messageType);

    public bool HasRequestHandler(Type messageType) => _requestHandlers.ContainsKey(messageType);

    // ------------------------------------------------------------------
    // IDynamicDispatcher
    // ------------------------------------------------------------------

    public Task SendDynamicAsync<TMessage>(TMessage message, CancellationToken ct)
        where TMessage : class
    {
        // Lookup is by the static generic TMessage, not the runtime type, so a derived message
        // sent as its base type finds the base type's handler.
        if (_sendHandlers.TryGetValue(typeof(TMessage), out var dispatch))
            return dispatch.InvokeAsync(message, ct);

        // No fallback to source-generated handlers; callers are expected to check HasSendHandler
        // first if absence is normal.
        throw new InvalidOperationException($"No dynamic send handler registered for {typeof(TMessage)}.");
    }

    public Task<TResponse> RequestDynamicAsync<TMessage, TResponse>(TMessage message, CancellationToken ct)
        where TMessage : class
    {
        // TResponse is not part of the lookup, so a mismatch is only detected inside the wrapper.
        if (_requestHandlers.TryGetValue(typeof(TMessage), out var dispatch))
            return dispatch.InvokeAsync<TResponse>(message, ct);

        throw new InvalidOperationException($"No dynamic request handler registered for {typeof(TMessage)}.");
    }

    // ------------------------------------------------------------------
    // Internal dispatch wrappers — cast object back to concrete types
    // ------------------------------------------------------------------

    private interface ISendDispatch
    {
        Task InvokeAsync(object message, CancellationToken ct);
    }

    private interface IRequestDispatch
    {
        Task<TResponse> InvokeAsync<TResponse>(object message, CancellationToken ct);
    }

    private sealed class SendDispatch<TMessage>(ISendHandler<TMessage> handler) : ISendDispatch
        where TMessage : class
    {
        /// <summary>
        /// The cast holds because the wrapper is stored under typeof(TMessage) and looked up by the
        /// same key.
        /// </summary>
        public Task InvokeAsync(object message, CancellationToken ct) =>
            handler.HandleAsync((TMessage)message, ct);
    }

    private sealed class RequestDispatch<TMessage, TResponse>(IRequestHandler<TMessage, TResponse> handler) : IRequestDispatch
        where TMessage : class
    {
        public Task<TResult> InvokeAsync<TResult>(object message, CancellationToken ct)
        {
            // If the caller asks for a different TResponse than the handler
            // declares, surface a clear diagnostic instead of an opaque InvalidCastException.
            if (typeof(TResult) != typeof(TResponse))
            {
                throw new DispatchInvocationException(
                    $"Dynamic request handler for '{typeof(TMessage).FullName}' is registered to return " +
                    $"'{typeof(TResponse).FullName}', but the caller requested '{typeof(TResult).FullName}'. " +
                    $"Ensure the TResponse type matches at both registration and call site. " +
                    $"Handler: '{handler.GetType().FullName}'.");
            }

            // The cast below trivially succeeds because TResult == TResponse is
            // provable at this point (we just verified types equal). The Task<TResult>
            // here is the same object as the Task<TResponse> returned by
            // handler.HandleAsync — the cast does not create a new Task or change behavior.
            return (Task<TResult>)(object)handler.HandleAsync((TMessage)message, ct);
        }
    }

    // ------------------------------------------------------------------

    private sealed class Registration : IDisposable
    {
        // Exchange-to-null on dispose so the unregister action runs at most once
        // and the registration wrapper doesn't keep the captured graph alive.
        private Action? _unregister;

        public Registration(Action unregister)
        {
            _unregister = unregister;
        }

        public void Dispose()
        {
            var unregister = Interlocked.Exchange(ref _unregister, null);
            unregister?.Invoke();
        }
    }
}
