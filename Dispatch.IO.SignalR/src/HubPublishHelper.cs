/*
 * Lets the hub, which knows a message's Type only at run time, call the mediator's generic
 * PublishAsync, SendAsync and RequestAsync and the serializer's generic Serialize. Each entry
 * point closes the open generic method over the given types, wraps the reflective call in a
 * delegate and caches it per type, or per request/response pair, so later calls with the same
 * types reuse it. Every delegate unwraps TargetInvocationException, so callers see the handler's
 * own exception and stack trace.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Cached delegates for calling generic Dispatch methods from non-generic SignalR hub code.
/// </summary>
internal static class HubPublishHelper
{
    // --- PublishAsync<TMessage> cache ---
    private static readonly ConcurrentDictionary<Type, PublishDelegate> PublishCache = new();
    /// <summary>
    /// Resolved when the class is first used; if the method is not found, the throw surfaces as a
    /// TypeInitializationException on that first use.
    /// </summary>
    private static readonly MethodInfo PublishAsyncOpenMethod =
        typeof(Dispatch.IPublisher).GetMethod(nameof(Dispatch.IPublisher.PublishAsync))
        ?? throw new InvalidOperationException("Could not reflect IPublisher.PublishAsync.");

    internal static Task PublishAsync(Dispatch.IMediator mediator, Type messageType, object message, CancellationToken ct)
    {
        // GetOrAdd may run the factory more than once when two threads miss at the same time; the
        // delegates it builds are equivalent, so it does not matter which one is stored.
        var del = PublishCache.GetOrAdd(messageType, BuildPublishDelegate);
        return del(mediator, message, ct);
    }

    private delegate Task PublishDelegate(Dispatch.IMediator mediator, object message, CancellationToken ct);

    private static PublishDelegate BuildPublishDelegate(Type messageType)
    {
        // MakeGenericMethod throws ArgumentException when the type breaks the method's generic
        // constraints, so such a type fails here, on its first use.
        var closed = PublishAsyncOpenMethod.MakeGenericMethod(messageType);

        return (mediator, message, ct) =>
        {
            try
            {
                return (Task)closed.Invoke(mediator, [message, ct])!;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // Rethrows the inner exception with its original stack trace; the throw after it
                // is only there because the compiler needs every path to return or throw.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // unreachable
            }
        };
    }

    // --- SendAsync<TMessage> cache ---
    private static readonly ConcurrentDictionary<Type, SendDelegate> SendCache = new();
    private static readonly MethodInfo SendAsyncOpenMethod =
        typeof(Dispatch.ISender).GetMethod(nameof(Dispatch.ISender.SendAsync))
        ?? throw new InvalidOperationException("Could not reflect ISender.SendAsync.");

    internal static Task SendAsync(Dispatch.IMediator mediator, Type messageType, object message, CancellationToken ct)
    {
        var del = SendCache.GetOrAdd(messageType, BuildSendDelegate);
        return del(mediator, message, ct);
    }

    private delegate Task SendDelegate(Dispatch.IMediator mediator, object message, CancellationToken ct);

    private static SendDelegate BuildSendDelegate(Type messageType)
    {
        var closed = SendAsyncOpenMethod.MakeGenericMethod(messageType);

        return (mediator, message, ct) =>
        {
            try
            {
                return (Task)closed.Invoke(mediator, [message, ct])!;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // unreachable
            }
        };
    }

    // --- RequestAsync<TRequest, TResponse> cache ---
    // Keyed by (TRequest, TResponse) pair
    private static readonly ConcurrentDictionary<(Type Request, Type Response), Func<object, object, CancellationToken, Task<object?>>> RequestCache = new();

    internal static Task<object?> RequestAsync(
        Dispatch.IMediator mediator,
        Type messageType,
        Type responseType,
        object message,
        CancellationToken ct)
    {
        // Keyed by both types; the static lambda captures nothing and takes the types from the
        // key.
        var del = RequestCache.GetOrAdd(
            (messageType, responseType),
            static key => BuildRequestDelegate(key.Request, key.Response));

        return del(mediator, message, ct);
    }

    private static Func<object, object, CancellationToken, Task<object?>> BuildRequestDelegate(
        Type messageType,
        Type responseType)
    {
        // Found by name on IRequester and closed over the message type and then the response type,
        // in that order.
        var closedMethod = typeof(Dispatch.IRequester)
            .GetMethod("RequestAsync")!
            .MakeGenericMethod(messageType, responseType);

        // Pre-compute Task<TResponse>::Result accessor using cached PropertyInfo
        var taskType = typeof(Task<>).MakeGenericType(responseType);
        var resultProperty = taskType.GetProperty("Result")!;

        return async (requester, message, ct) =>
        {
            Task task;
            try
            {
                // Only exceptions thrown during the invoke itself are caught here; a fault inside
                // the returned task surfaces at the await below.
                task = (Task)closedMethod.Invoke(requester, [message, ct])!;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // unreachable
            }

            await task.ConfigureAwait(false);

            // Result is read only after the await, so the task has already completed and the read
            // does not block; e.g. for a TResponse of int, the int comes back boxed as object.
            return resultProperty.GetValue(task);
        };
    }

    // --- Serialize delegate cache ---
    private static readonly ConcurrentDictionary<Type, Func<IMessageSerializer, object, byte[]>> SerializeCache = new();

    internal static byte[] Serialize(IMessageSerializer serializer, object result, Type responseType)
    {
        var del = SerializeCache.GetOrAdd(responseType, BuildSerializeDelegate);
        return del(serializer, result);
    }

    private static Func<IMessageSerializer, object, byte[]> BuildSerializeDelegate(Type responseType)
    {
        var closedMethod = typeof(IMessageSerializer)
            .GetMethod("Serialize")!
            .MakeGenericMethod(responseType);

        return (serializer, msg) =>
        {
            try
            {
                return (byte[])closedMethod.Invoke(serializer, [msg])!;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw;
            }
        };
    }
}
