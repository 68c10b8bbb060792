using System.Diagnostics;
using System.Reflection;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Wraps a driver service instance in a <see cref="DispatchProxy"/> that forwards every member to
/// the real (possibly workload-redacted) implementation and records one outcome per
/// Task-returning call. Driver services are registered as requested and this proxy instruments
/// them at resolve time, so no second DI container (and no second lifetime semantics) is involved.
/// <para>
/// Narrow, deliberate scope: instrumentation only. No redaction, capability filtering, or
/// grant/policy logic is re-implemented here.
/// </para>
/// </summary>
public class DriverOutcomeRecordingProxy : DispatchProxy
{
    private object? _inner;
    private string _pluginName = null!;
    private IPluginOutcomeSink _sink = null!;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);

        var sw = Stopwatch.StartNew();
        object? result;
        try
        {
            result = targetMethod.Invoke(_inner, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Only Task-returning methods are recorded. The inner exception is rethrown so callers
            // see the driver's own exception type, but its stack trace is reset.
            RecordIfAsync(targetMethod, false, sw.Elapsed, ex.InnerException);
            throw ex.InnerException;
        }

        // Async results are wrapped so the outcome is recorded when the task completes.
        if (result is Task task)
        {
            // Stopwatch time covers both the synchronous start and the awaited completion, so the
            // recorded duration is the full call.
            return WrapAsyncResult(task, targetMethod, sw);
        }

        return result;
    }

    private object WrapAsyncResult(Task task, MethodInfo targetMethod, Stopwatch sw)
    {
        var returnType = targetMethod.ReturnType;

        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var resultType = returnType.GetGenericArguments()[0];
            // WrapAsyncGeneric is bound through reflection because TResult is only known at run
            // time. The proxy must return a Task<TResult> of the exact declared type, or the
            // generated proxy's cast would fail.
            return typeof(DriverOutcomeRecordingProxy)
                .GetMethod(nameof(WrapAsyncGeneric), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(resultType)
                .Invoke(this, new object[] { task, sw })!;
        }

        // Non-generic Task and, for example, ValueTask are not handled as Task here: ValueTask is
        // not a Task, so it is returned unwrapped and never recorded.
        return WrapAsyncVoid(task, sw);
    }

    private async Task WrapAsyncVoid(Task task, Stopwatch sw)
    {
        try
        {
            await task.ConfigureAwait(false);
            Record(true, sw.Elapsed, null);
        }
        catch (Exception ex)
        {
            RecordFailureUnlessCancelled(sw.Elapsed, ex);
            throw;
        }
    }

    private async Task<TResult> WrapAsyncGeneric<TResult>(Task task, Stopwatch sw)
    {
        try
        {
            var result = await ((Task<TResult>)task).ConfigureAwait(false);
            Record(true, sw.Elapsed, null);
            return result;
        }
        catch (Exception ex)
        {
            RecordFailureUnlessCancelled(sw.Elapsed, ex);
            throw;
        }
    }

    // Records a synchronous throw from a Task-returning method; other methods are not recorded.
    // Cancellation is not a failure (normal shutdown operations would otherwise be mislabeled);
    // cancellation is not swallowed, only not recorded.
    private void RecordIfAsync(MethodInfo targetMethod, bool success, TimeSpan duration, Exception? error)
    {
        if (!typeof(Task).IsAssignableFrom(targetMethod.ReturnType)) return;

        if (error != null)
        {
            RecordFailureUnlessCancelled(duration, error);
        }
        else
        {
            Record(success, duration, null);
        }
    }

    private void RecordFailureUnlessCancelled(TimeSpan duration, Exception ex)
    {
        // Any OperationCanceledException is skipped, including TaskCanceledException, whichever
        // token raised it.
        if (ex is OperationCanceledException) return;

        Record(false, duration, ex);
    }

    private void Record(bool success, TimeSpan duration, Exception? error)
    {
        // Enrichment-only; never mutate the outcome.
        try
        {
            _sink.Record(new PluginInvocationOutcome(
                _pluginName, "driver", string.Empty, string.Empty,
                success, duration, error?.GetType().Name, error?.Message));
        }
        catch
        {
            // Observability must never change plugin behavior.
        }
    }

    /// <summary>
    /// Creates an instrumented transparent proxy over <paramref name="inner"/> typed as
    /// <paramref name="serviceType"/>. <paramref name="serviceType"/> must be a public interface
    /// (DispatchProxy constraint), so driver services must expose their driver surface through an
    /// interface rather than only a concrete type.
    /// </summary>
    public static object Create(Type serviceType, object inner, string pluginName, IPluginOutcomeSink sink)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        ArgumentNullException.ThrowIfNull(sink);

        // DispatchProxy.Create needs a public interface and a proxy base with a parameterless
        // constructor. The fields are then set here rather than in a constructor.
        var proxy = Create(serviceType, typeof(DriverOutcomeRecordingProxy));
        var typed = (DriverOutcomeRecordingProxy)proxy;
        typed._inner = inner;
        typed._pluginName = pluginName;
        typed._sink = sink;
        return proxy;
    }
}
