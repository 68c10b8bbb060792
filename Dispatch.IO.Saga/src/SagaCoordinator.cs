/*
 * Delivers each bus message to every saga route registered for its exact runtime type, and each
 * fired timeout to the one route of its named saga, after the registered timeout handlers get
 * first claim. Both paths meet in DispatchAsync. It serializes work per saga name and correlation
 * id through the shared KeyedAsyncLock, loads or creates state, runs the handler, then saves or
 * deletes that state. The publishes, sends and timeouts recorded on the SagaContext are flushed
 * only after the lock is released. Each dispatch uses its own async DI scope, which supplies the
 * saga instance and the state accessors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dispatch.IO.Saga;

/// <summary>
/// The end-to-end saga pipeline: routes a message, loads (or creates) the instance state, invokes
/// the generated <c>Handle</c>, persists the result, and flushes the bus/timeout requests recorded
/// on the saga context. Each (saga, correlation) pair is serialized through a keyed async lock.
/// </summary>
internal sealed partial class SagaCoordinator : ISagaCoordinator
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SagaRegistry _registry;
    private readonly ISagaTimeoutStore _timeoutStore;
    private readonly ISagaTombstoneStore _tombstoneStore;
    private readonly IReadOnlyList<ISagaTimeoutHandler> _timeoutHandlers;
    private readonly KeyedAsyncLock _locks;
    private readonly ILogger<SagaCoordinator> _logger;

    public SagaCoordinator(
        IServiceScopeFactory scopeFactory,
        SagaRegistry registry,
        ISagaTimeoutStore timeoutStore,
        ISagaTombstoneStore tombstoneStore,
        IEnumerable<ISagaTimeoutHandler> timeoutHandlers,
        KeyedAsyncLock locks,
        ILogger<SagaCoordinator> logger)
    {
        _scopeFactory = scopeFactory;
        _registry = registry;
        _timeoutStore = timeoutStore;
        _tombstoneStore = tombstoneStore;
        // The handlers are copied once into a list, so their order is fixed for every timeout and
        // the injected enumerable is not enumerated again.
        _timeoutHandlers = [.. timeoutHandlers];
        _locks = locks;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task DeliverAsync(object message, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The lookup is keyed by the exact runtime type. A type no saga handles returns an empty
        // list, so the loop below does nothing.
        IReadOnlyList<(SagaRegistration Registration, SagaMessageRoute Route)> targets =
            _registry.ResolveFor(message.GetType());

        foreach ((SagaRegistration registration, SagaMessageRoute route) in targets)
        {
            // Each route correlates on its own, so two sagas handling the same message type can
            // receive different correlation ids from it.
            string correlationId = route.Correlate(message);
            // A null or empty id skips only this saga. The remaining targets are still dispatched.
            if (string.IsNullOrEmpty(correlationId))
            {
                LogEmptyCorrelation(registration.Name, message.GetType().Name);
                continue;
            }

            // Targets are awaited one after another, so an exception from one saga stops delivery
            // to the sagas after it.
            await DispatchAsync(registration, route, message, correlationId, ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task DeliverTimeoutAsync(SagaTimeout timeout, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(timeout);

        // A registered timeout handler may claim the timeout before it is routed to a saga.
        foreach (ISagaTimeoutHandler handler in _timeoutHandlers)
        {
            // The first handler that returns true ends delivery, and neither later handlers nor
            // saga routing see the timeout.
            if (await handler.TryHandleAsync(timeout, ct).ConfigureAwait(false))
            {
                return;
            }
        }

        (SagaRegistration registration, SagaMessageRoute route)? target =
            _registry.ResolveTimeout(timeout.SagaName, timeout.MessageType);
        // Null means the saga name is unknown or that saga does not route this message type.
        if (target is null)
        {
            LogTimeoutRouteNotFound(timeout.SagaName, timeout.MessageType.Name, timeout.CorrelationId);
            return;
        }

        (SagaRegistration registration, SagaMessageRoute route) = target.Value;
        // A timeout never goes through a starter route, so it can neither create nor restart an
        // instance. It is logged like a missing route.
        if (route.IsStarter)
        {
            LogTimeoutRouteNotFound(timeout.SagaName, timeout.MessageType.Name, timeout.CorrelationId);
            return;
        }

        await DispatchAsync(registration, route, timeout.Message, timeout.CorrelationId, ct)
            .ConfigureAwait(false);
    }

    private async Task DispatchAsync(
        SagaRegistration registration,
        SagaMessageRoute route,
        object message,
        string correlationId,
        CancellationToken ct)
    {
        // The key pairs saga name and correlation id, for example "Order::42". Different sagas
        // sharing a correlation id therefore run in parallel.
        string lockKey = registration.Name + "::" + correlationId;
        // The scope outlives the locked section and is disposed only after the flush, so the
        // dispatches resolve from the same scope as the handler.
        AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
        await using ConfiguredAsyncDisposable scopeDisposal = ((IAsyncDisposable)scope).ConfigureAwait(false);
        IServiceProvider sp = scope.ServiceProvider;

        // Declared outside the lock block so the flush below can run after the lock is released.
        // Every early return leaves the method before the flush.
        SagaContext? context;
        using (await _locks.AcquireAsync(lockKey, ct).ConfigureAwait(false))
        {
            ISagaState? state = await registration.LoadState(sp, correlationId, ct).ConfigureAwait(false);
            if (state is null)
            {
                // Instance doesn't exist yet: a non-starter (e.g. a timeout) must never create the
                // saga, and a starter is created — unless a tombstone proves it already
                // ran to completion, in which case its duplicate redelivery is ignored.
                if (!route.IsStarter)
                {
                    LogNoInstance(registration.Name, correlationId, message.GetType().Name);
                    return;
                }

                if (await _tombstoneStore.ExistsAsync(registration.Name, correlationId, ct).ConfigureAwait(false))
                {
                    LogStartAfterCompletion(registration.Name, correlationId, message.GetType().Name);
                    return;
                }

                state = registration.CreateState(correlationId);
            }
            else if (route.IsStarter)
            {
                // Existing state plus a starter message is treated as a duplicate start, and the
                // handler is not invoked.
                LogDuplicateStart(registration.Name, correlationId, message.GetType().Name);
                return;
            }

            context = new SagaContext(registration.Name, correlationId);
            // The saga is bound to the state and a fresh context before Invoke. SagaBase throws if
            // State or Context is read while unbound.
            var saga = (ISagaInstance)sp.GetRequiredService(registration.SagaType);
            saga.Bind(state, context);
            await route.Invoke(saga, message, ct).ConfigureAwait(false);

            // The state is read back through the saga, because Complete() sets IsComplete on that
            // object.
            ISagaState savedState = saga.State;
            if (savedState.IsComplete)
            {
                // Record the tombstone before deleting so a redelivered starter is suppressed (not
                // allowed to re-run) rather than racing the delete.
                await _tombstoneStore.RecordAsync(registration.Name, correlationId, CancellationToken.None)
                    .ConfigureAwait(false);
                // Completion deletes the state and then cancels the pending timeouts, so none of
                // them fire for an instance that is gone.
                await registration.DeleteState(sp, correlationId, ct).ConfigureAwait(false);

                // A saga that completes before its scheduled deadline drops its pending timeouts
                // now rather than letting them fire later.
                await _timeoutStore.CancelAsync(registration.Name, correlationId, ct).ConfigureAwait(false);
            }
            else
            {
                // An instance that is not complete is saved with whatever the handler changed.
                await registration.SaveState(sp, savedState, ct).ConfigureAwait(false);
            }
        }

        if (context is not null)
        {
            // Runs outside the lock, so another message for the same key can be processed while
            // these dispatches are still in flight.
            await context.FlushAsync(sp, _timeoutStore, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// These partial methods get their logging bodies from the LoggerMessage source generator.
    /// Cases that are ignored by design log at Debug level.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Saga '{SagaName}' has no instance for correlation '{CorrelationId}'; ignoring message '{MessageType}'.")]
    private partial void LogNoInstance(string sagaName, string correlationId, string messageType);

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Saga '{SagaName}' already has an instance for correlation '{CorrelationId}'; ignoring duplicate starter message '{MessageType}'.")]
    private partial void LogDuplicateStart(string sagaName, string correlationId, string messageType);

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Saga '{SagaName}' instance for correlation '{CorrelationId}' has already completed; ignoring redelivered starter message '{MessageType}'.")]
    private partial void LogStartAfterCompletion(string sagaName, string correlationId, string messageType);

    /// <summary>
    /// Skipped correlations and dropped timeouts log at Warning level, since the message or timeout
    /// is lost for that saga.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Saga '{SagaName}' produced an empty correlation id for message '{MessageType}'; skipping.")]
    private partial void LogEmptyCorrelation(string sagaName, string messageType);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "No registered route for timeout '{MessageType}' on saga '{SagaName}' (correlation '{CorrelationId}'); dropping the timeout.")]
    private partial void LogTimeoutRouteNotFound(string sagaName, string messageType, string correlationId);
}
