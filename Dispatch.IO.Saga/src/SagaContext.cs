using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.Saga;

/// <summary>
/// Per-invocation coordination surface for a saga: records the bus messages and timeouts the saga
/// requests, and flushes them through the real bus/scheduler once the handler returns (after state
/// persistence), so a re-delivered message never re-dispatches a side effect.
/// </summary>
internal sealed class SagaContext : ISagaContext
{
    private readonly string _sagaName;
    /// <summary>
    /// Dispatches are stored as deferred delegates, so nothing reaches the bus while the handler
    /// runs and a handler that throws sends nothing.
    /// </summary>
    private readonly List<Func<IServiceProvider, CancellationToken, Task>> _dispatches = [];
    private readonly List<SagaTimeout> _timeouts = [];

    public SagaContext(string sagaName, string correlationId)
    {
        _sagaName = sagaName;
        CorrelationId = correlationId;
    }

    public string CorrelationId { get; }

    public void Publish<TMessage>(TMessage message) where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        // The publisher is resolved from the service provider passed at flush time, which is the
        // coordinator's per-dispatch scope.
        _dispatches.Add((sp, ct) => sp.GetRequiredService<IPublisher>().PublishAsync(message, ct));
    }

    public void Send<TMessage>(TMessage message) where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        _dispatches.Add((sp, ct) => sp.GetRequiredService<ISender>().SendAsync(message, ct));
    }

    public void RequestTimeout<TMessage>(TimeSpan delay, TMessage message) where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        _timeouts.Add(new SagaTimeout
        {
            SagaName = _sagaName,
            CorrelationId = CorrelationId,
            DueAt = DateTimeOffset.UtcNow.Add(delay),
            MessageType = typeof(TMessage),
            Message = message,
        });
    }

    /// <summary>Flushes recorded bus messages then timeouts, after state has been persisted.</summary>
    public async Task FlushAsync(IServiceProvider serviceProvider, ISagaTimeoutStore timeoutStore, CancellationToken ct)
    {
        // Recorded order is kept. If one dispatch throws, the ones after it and all timeouts are
        // never sent.
        foreach (Func<IServiceProvider, CancellationToken, Task> dispatch in _dispatches)
        {
            await dispatch(serviceProvider, ct).ConfigureAwait(false);
        }

        foreach (SagaTimeout timeout in _timeouts)
        {
            await timeoutStore.ScheduleAsync(timeout, ct).ConfigureAwait(false);
        }
    }
}
