/*
 * Wraps another mediator and adds metrics and optional tracing around each call before passing it
 * on unchanged. SendAsync, RequestAsync and PublishAsync each tag by message type, time the call
 * with Stopwatch, count a success or an error, record duration in a finally block and rethrow any
 * exception. When the ActivitySource has no listeners they take a path that creates no activity;
 * otherwise they start an activity and tag its outcome. Fire times only the enqueue step, and
 * Scatter only counts. All instruments are static members of DispatchDiagnostics, shared by every
 * instance.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Dispatch.Telemetry;

namespace Dispatch.Diagnostics;

/// <summary>
/// <see cref="IMediator"/> decorator that centralizes send/request/publish metric and
/// <see cref="System.Diagnostics.ActivitySource"/> instrumentation, keeping the inner mediator
/// pure.
/// </summary>
internal sealed class TelemetryMediator
    : IMediator,
      ISender,
      IRequester,
      IPublisher
{
    /// <summary>
    /// The decorated mediator; every public method forwards to it exactly once.
    /// </summary>
    private readonly IMediator _inner;

    public TelemetryMediator(IMediator inner) => _inner = inner;

    public async Task SendAsync<TMessage>(TMessage message, CancellationToken ct = default)
        where TMessage : class
    {
        // The tag uses the compile-time type argument, not message.GetType(), so a derived
        // instance passed as its base type is tagged with the base type's name.
        var tags = new TagList { { "dispatch.message_type", typeof(TMessage).FullName } };

        var startTs = Stopwatch.GetTimestamp();
        // With no listeners, StartActivity would yield no activity, so this path skips activity
        // work but emits the same counters and duration as the path below.
        if (!DispatchDiagnostics.ActivitySource.HasListeners())
        {
            try
            {
                await _inner.SendAsync(message, ct).ConfigureAwait(false);
                DispatchDiagnostics.Sent.Add(1, tags);
            }
            catch (Exception)
            {
                DispatchDiagnostics.Errors.Add(1, tags);
                // Bare throw keeps the original stack trace; a failed call increments Errors
                // instead of Sent.
                throw;
            }
            finally
            {
                // Runs on success and failure alike. Send, Request and Publish all record into the
                // same Duration histogram, separated only by the message-type tag.
                DispatchDiagnostics.Duration.Record(
                    Stopwatch.GetElapsedTime(startTs).TotalMilliseconds,
                    tags
                );
            }

            // Without this return, control would fall through and dispatch the message a second
            // time on the activity path.
            return;
        }

        // StartActivity can still return null, for example when listeners decline to sample, so
        // every later activity use is null-conditional.
        using var activity = DispatchDiagnostics.ActivitySource.StartActivity(
            "Dispatch.Send",
            ActivityKind.Internal
        );
        activity?.SetTag("dispatch.message_type", typeof(TMessage).FullName);

        try
        {
            await _inner.SendAsync(message, ct).ConfigureAwait(false);
            // The success outcome is set only after the inner call completes without throwing.
            activity?.SetTag("dispatch.outcome", "success");
            DispatchDiagnostics.Sent.Add(1, tags);
        }
        catch (Exception ex)
        {
            activity?.SetTag("dispatch.outcome", "error");
            activity?.SetTag("dispatch.error_type", ex.GetType().Name);
            // The exception message becomes the activity's status description.
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            DispatchDiagnostics.Errors.Add(1, tags);
            throw;
        }
        finally
        {
            DispatchDiagnostics.Duration.Record(
                Stopwatch.GetElapsedTime(startTs).TotalMilliseconds,
                tags
            );
        }
    }

    public async Task<TResponse> RequestAsync<TMessage, TResponse>(
        TMessage message,
        CancellationToken ct = default
    )
        where TMessage : class
    {
        var tags = new TagList { { "dispatch.message_type", typeof(TMessage).FullName } };

        var startTs = Stopwatch.GetTimestamp();
        if (!DispatchDiagnostics.ActivitySource.HasListeners())
        {
            try
            {
                var response = await _inner.RequestAsync<TMessage, TResponse>(message, ct).ConfigureAwait(false);
                DispatchDiagnostics.Requested.Add(1, tags);
                // Requested is counted only after the inner call returns, so a throwing request
                // increments only Errors.
                return response;
            }
            catch (Exception)
            {
                DispatchDiagnostics.Errors.Add(1, tags);
                throw;
            }
            finally
            {
                DispatchDiagnostics.Duration.Record(
                    Stopwatch.GetElapsedTime(startTs).TotalMilliseconds,
                    tags
                );
            }
        }

        using var activity = DispatchDiagnostics.ActivitySource.StartActivity(
            "Dispatch.Request",
            ActivityKind.Internal
        );
        activity?.SetTag("dispatch.message_type", typeof(TMessage).FullName);

        try
        {
            // Same flow as SendAsync, except the response is captured and returned after tagging
            // and counting.
            var result = await _inner.RequestAsync<TMessage, TResponse>(message, ct).ConfigureAwait(false);
            activity?.SetTag("dispatch.outcome", "success");
            DispatchDiagnostics.Requested.Add(1, tags);
            return result;
        }
        catch (Exception ex)
        {
            activity?.SetTag("dispatch.outcome", "error");
            activity?.SetTag("dispatch.error_type", ex.GetType().Name);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            DispatchDiagnostics.Errors.Add(1, tags);
            throw;
        }
        finally
        {
            DispatchDiagnostics.Duration.Record(
                Stopwatch.GetElapsedTime(startTs).TotalMilliseconds,
                tags
            );
        }
    }

    /// <summary>
    /// Mirrors SendAsync step for step, but counts into Published.
    /// </summary>
    public async Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default)
        where TMessage : class
    {
        var tags = new TagList { { "dispatch.message_type", typeof(TMessage).FullName } };

        var startTs = Stopwatch.GetTimestamp();
        if (!DispatchDiagnostics.ActivitySource.HasListeners())
        {
            try
            {
                await _inner.PublishAsync(message, ct).ConfigureAwait(false);
                DispatchDiagnostics.Published.Add(1, tags);
            }
            catch (Exception)
            {
                DispatchDiagnostics.Errors.Add(1, tags);
                throw;
            }
            finally
            {
                DispatchDiagnostics.Duration.Record(
                    Stopwatch.GetElapsedTime(startTs).TotalMilliseconds,
                    tags
                );
            }

            return;
        }

        using var activity = DispatchDiagnostics.ActivitySource.StartActivity(
            "Dispatch.Publish",
            ActivityKind.Internal
        );
        activity?.SetTag("dispatch.message_type", typeof(TMessage).FullName);

        try
        {
            await _inner.PublishAsync(message, ct).ConfigureAwait(false);
            activity?.SetTag("dispatch.outcome", "success");
            DispatchDiagnostics.Published.Add(1, tags);
        }
        catch (Exception ex)
        {
            activity?.SetTag("dispatch.outcome", "error");
            activity?.SetTag("dispatch.error_type", ex.GetType().Name);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            DispatchDiagnostics.Errors.Add(1, tags);
            throw;
        }
        finally
        {
            DispatchDiagnostics.Duration.Record(
                Stopwatch.GetElapsedTime(startTs).TotalMilliseconds,
                tags
            );
        }
    }

    public async ValueTask Fire<TMessage>(TMessage message)
        where TMessage : class
    {
        var tags = new TagList { { "dispatch.message_type", typeof(TMessage).FullName } };
        // Counted before enqueuing, so a Fire that throws is still counted and is never added to
        // Errors.
        DispatchDiagnostics.Fired.Add(1, tags);

        var startTs = Stopwatch.GetTimestamp();
        Activity? activity = null;
        // No using declaration here because the activity is created conditionally; the finally
        // block disposes it instead.
        if (DispatchDiagnostics.ActivitySource.HasListeners())
        {
            activity = DispatchDiagnostics.ActivitySource.StartActivity(
                "Dispatch.Fire",
                ActivityKind.Internal
            );
            activity?.SetTag("dispatch.message_type", typeof(TMessage).FullName);
        }

        try
        {
            // Exceptions propagate without outcome tags or an error count.
            await _inner.Fire(message).ConfigureAwait(false);
        }
        finally
        {
            activity?.Dispose();
            // Measures only the time to hand the message to the inner Fire, not handler execution.
            DispatchDiagnostics.FireEnqueueDuration.Record(
                Stopwatch.GetElapsedTime(startTs).TotalMilliseconds,
                tags
            );
        }
    }

    public ChannelReader<TResponse> Scatter<TMessage, TResponse>(
        TMessage message,
        CancellationToken ct = default
    )
        where TMessage : class
    {
        var tags = new TagList { { "dispatch.message_type", typeof(TMessage).FullName } };
        // Scatter calls share the Requested counter with RequestAsync, so that count includes
        // both. No duration or activity is recorded, because the handlers write to the channel
        // after this method returns.
        DispatchDiagnostics.Requested.Add(1, tags);

        return _inner.Scatter<TMessage, TResponse>(message, ct);
    }
}
