/*
 * Routes a message whose type is known only at runtime to the closed IGateway RouteAsync for that
 * type, caching one reflection-built delegate per message type so the method lookup runs once per
 * type.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Internal helper that routes a deserialized message via the closed IGateway&lt;T&gt;.RouteAsync method.
/// </summary>
internal static class GatewayRouteHelper
{
    private delegate Task RouteDelegate(object gateway, object message, CancellationToken ct);

    private static readonly ConcurrentDictionary<Type, RouteDelegate> Cache = new();

    internal static Task RouteAsync(
        object gateway,
        object message,
        Type messageType,
        CancellationToken ct)
    {
        // Under concurrent first calls GetOrAdd may build more than one delegate, but only one is
        // kept.
        var del = Cache.GetOrAdd(messageType, BuildDelegate);
        return del(gateway, message, ct);
    }

    private static RouteDelegate BuildDelegate(Type messageType)
    {
        var gatewayInterface = typeof(IGateway<>).MakeGenericType(messageType);
        var closed = gatewayInterface.GetMethod("RouteAsync")!;
        return (gw, msg, token) =>
        {
            try
            {
                // The gateway must implement the closed interface, otherwise Invoke throws
                // TargetException.
                return (Task)closed.Invoke(gw, [msg, token])!;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // Rethrows the gateway's own exception with its original stack trace, so callers
                // see the real failure rather than the reflection wrapper.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // unreachable
            }
        };
    }
}
