/*
 * Builds a runtime proxy for interface T that forwards each call to a primary implementation. If
 * that call throws, the proxy logs a warning, writes an audit event and repeats the call on a
 * fallback implementation with the same arguments. Synchronous failures are handled in Invoke
 * through HandleFailure. For methods returning Task or Task<TResult>, the returned task is wrapped
 * so that failures surfacing on await are handled the same way. Instances must come from Create,
 * which fills the private fields that every path here reads.
 */
using System.Reflection;
using ValraVan.Plugin.Abstractions.Manifest;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Manifest;

public class FallbackServiceDecorator<T> : DispatchProxy where T : class
{
    /// <summary>
    /// These fields are set only by Create after the proxy exists, hence the null-forgiving
    /// initializers.
    /// </summary>
    private T _primary = null!;
    private T _fallback = null!;
    private string _pluginName = null!;
    private ILogger _logger = null!;
    private IPluginAuditLog _auditLog = null!;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);

        try
        {
            // Reflection wraps an exception thrown by the target in TargetInvocationException. The
            // first catch unwraps it, so the log and the audit record carry the real error.
            var result = targetMethod.Invoke(_primary, args);
            // Only Task-derived results are wrapped. Any other return value, including a
            // ValueTask, is returned as it is.
            if (result is Task task)
            {
                return WrapAsyncResult(task, targetMethod, args);
            }

            return result;
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            return HandleFailure(tie.InnerException, targetMethod, args);
        }
        catch (Exception ex)
        {
            return HandleFailure(ex, targetMethod, args);
        }
    }

    private object? WrapAsyncResult(Task task, MethodInfo targetMethod, object?[]? args)
    {
        var returnType = targetMethod.ReturnType;

        // Task<TResult> needs a typed wrapper so the proxy returns the exact type the interface
        // declares. The helper is closed over the result type by reflection, e.g. Task<string>
        // becomes WrapAsyncGeneric<string>. A plain Task takes the untyped path.
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var resultType = returnType.GetGenericArguments()[0];
            var method = typeof(FallbackServiceDecorator<T>)
                .GetMethod(nameof(WrapAsyncGeneric), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(resultType);
            return method.Invoke(this, [task, targetMethod, args]);
        }

        return WrapAsyncVoid(task, targetMethod, args);
    }

    /// <summary>
    /// Awaits the primary task. Any exception, including an OperationCanceledException, triggers
    /// the fallback, whose task is awaited if it returns one.
    /// </summary>
    private async Task WrapAsyncVoid(Task task, MethodInfo targetMethod, object?[]? args)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogAndAuditFallback(ex, targetMethod);
            try
            {
                var fallbackTask = targetMethod.Invoke(_fallback, args) as Task;
                if (fallbackTask is not null)
                    await fallbackTask.ConfigureAwait(false);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // Rethrowing the inner exception this way replaces its stack trace with this
                // location. The same applies in the other two unwrapping catches.
                throw tie.InnerException;
            }
        }
    }

    private async Task<TResult> WrapAsyncGeneric<TResult>(Task task, MethodInfo targetMethod, object?[]? args)
    {
        try
        {
            return await ((Task<TResult>)task).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogAndAuditFallback(ex, targetMethod);
            try
            {
                var fallbackResult = targetMethod.Invoke(_fallback, args);
                if (fallbackResult is Task<TResult> fallbackTaskGeneric)
                    return await fallbackTaskGeneric.ConfigureAwait(false);

                // A fallback that returns a non-task value is cast straight to TResult.
                return (TResult)fallbackResult!;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                throw tie.InnerException;
            }
        }
    }

    /// <summary>
    /// Runs when the primary call throws before returning a value. The fallback's result is
    /// returned unchanged, and an exception from the fallback reaches the caller with no second
    /// fallback.
    /// </summary>
    private object? HandleFailure(Exception ex, MethodInfo targetMethod, object?[]? args)
    {
        LogAndAuditFallback(ex, targetMethod);

        try
        {
            return targetMethod.Invoke(_fallback, args);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            throw tie.InnerException;
        }
    }

    private void LogAndAuditFallback(Exception ex, MethodInfo targetMethod)
    {
        _logger.LogWarning(ex,
            "Plugin {Plugin} failed on {Service}.{Method}, falling back to default implementation",
            _pluginName, typeof(T).Name, targetMethod.Name);

        try
        {
            // The returned task is not awaited, so the fallback call does not wait for the audit
            // write.
            _auditLog.LogAsync(new PluginAuditEvent(
                _pluginName,
                "driver_fallback",
                $"Fallback activated for {typeof(T).Name}.{targetMethod.Name}: {ex.Message}"));
        }
        catch (Exception auditEx)
        {
            // Audit errors are logged at debug level and swallowed, so they never stop the
            // fallback from running.
            _logger.LogDebug(auditEx, "Audit log failed during fallback for {Service}.{Method}",
                typeof(T).Name, targetMethod.Name);
        }
    }

    public static T Create(T primary, T fallback, string pluginName,
        ILogger logger, IPluginAuditLog auditLog)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(pluginName);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(auditLog);

        // DispatchProxy.Create requires T to be an interface. The cast through object reaches the
        // decorator instance so its fields can be filled before the proxy is handed out.
        var proxy = Create<T, FallbackServiceDecorator<T>>();
        var decorator = (FallbackServiceDecorator<T>)(object)proxy;
        decorator._primary = primary;
        decorator._fallback = fallback;
        decorator._pluginName = pluginName;
        decorator._logger = logger;
        decorator._auditLog = auditLog;
        return proxy;
    }
}
