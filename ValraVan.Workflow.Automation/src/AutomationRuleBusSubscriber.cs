// AutomationRuleBusSubscriber — hosted subscriber for lifecycle events. The
// bus delivers the plugin-contract InboxLifecycleEvent so one subscriber
// serves in-process and plugin producers. Each message is dispatched in its
// own DI scope.

using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using Dispatch.IO;

using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Workflow.Automation
{
    /// <summary>
    /// Hosted subscriber for lifecycle events: receives the plugin-contract
    /// envelope and routes each one through the AutomationRuleDispatcher.
    /// <see cref="BackgroundService"/>-derived so it participates in the host's
    /// graceful-shutdown.
    /// </summary>
    public sealed class AutomationRuleBusSubscriber : BackgroundService
    {
        private const int MaxEventsPerAggregatePerWindow = 100;
        private static readonly TimeSpan CircuitWindow = TimeSpan.FromSeconds(60);

        private readonly IEventBus _bus;
        private readonly IServiceScopeFactory _scopes;
        private readonly ILogger<AutomationRuleBusSubscriber> _logger;
        private readonly IInboxLifecycleFailureSink? _failures;

        // Per-aggregate-key sliding-window circuit breaker.
        private readonly ConcurrentDictionary<string, RateBucket> _rate = new();

        // `failures` is optional; when supplied an envelope dropped after the
        // breaker / a dispatch throw is recorded as a failure, not just logged.
        public AutomationRuleBusSubscriber(
            IEventBus bus,
            IServiceScopeFactory scopes,
            ILogger<AutomationRuleBusSubscriber> logger,
            IInboxLifecycleFailureSink? failures = null)
        {
            _bus = bus;
            _scopes = scopes;
            _logger = logger;
            _failures = failures;
        }

        /// <summary>
        /// Failure recording never throws back into the handler: a missing sink is a no-op, a
        /// cancellation during shutdown is swallowed, and any other sink error is only logged.
        /// </summary>
        private async Task RecordAsync(InboxLifecycleEvent envelope, string reason, CancellationToken ct)
        {
            if (_failures is null) return;
            try { await _failures.RecordAsync(envelope, reason, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* host shutdown */ }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "AutomationRuleBusSubscriber: could not record the dropped {Action} for {Key}",
                    envelope.Action, envelope.AggregateKey);
            }
        }

        internal bool CircuitBreakerTripped(string aggregateKey, DateTime nowUtc)
        {
            // Past 10,000 tracked keys every bucket is discarded, which also resets the count of
            // any key currently being throttled.
            if (_rate.Count > 10_000) _rate.Clear();

            // GetOrAdd may run the factory more than once under a race but stores one bucket; the
            // lock serialises reset and increment per aggregate key.
            var bucket = _rate.GetOrAdd(aggregateKey,
                _ => new RateBucket { WindowStartUtc = nowUtc });
            lock (bucket)
            {
                // Fixed window restarted by the first event after 60 seconds; an event exactly 60
                // seconds later still lands in the old window.
                if (nowUtc - bucket.WindowStartUtc > CircuitWindow)
                {
                    bucket.WindowStartUtc = nowUtc;
                    bucket.Count = 0;
                }
                bucket.Count++;
                // Events 1 to 100 pass; the 101st in the same window and all after it are dropped
                // and recorded.
                return bucket.Count > MaxEventsPerAggregatePerWindow;
            }
        }

        // Dispatch one plugin-contract envelope (called by the bus callback / tests).
        internal async Task HandleAsync(InboxLifecycleEvent envelope, CancellationToken ct)
        {
            // Checked here rather than in the bus callback, so tests calling HandleAsync exercise
            // the breaker too.
            if (CircuitBreakerTripped(envelope.AggregateKey, DateTime.UtcNow))
            {
                _logger.LogWarning(
                    "AutomationRuleBusSubscriber: CIRCUIT BREAKER tripped for {Key}; dropping {Action}",
                    envelope.AggregateKey, envelope.Action);
                await RecordAsync(envelope, "circuit_breaker", ct).ConfigureAwait(false);
                return;
            }

            // The scope is created outside the try, so a failure to resolve the dispatcher is not
            // caught and recorded as dispatch_threw.
            using var scope = _scopes.CreateScope();
            var dispatcher = scope.ServiceProvider.GetRequiredService<AutomationRuleDispatcher>();
            try
            {
                var count = await dispatcher.DispatchAsync(envelope, ct).ConfigureAwait(false);
                if (count > 0)
                {
                    _logger.LogInformation(
                        "AutomationRuleBusSubscriber: {Count} case(s) started for {Key} {Action}",
                        count, envelope.AggregateKey, envelope.Action);
                }
                // A non-Application event that matched no rule is recorded;
                // an in-process (Application) echo is not.
                else if (envelope.Origin != InboxLifecycleOrigin.Application)
                {
                    // Zero cases started from a non-Application origin is treated as a failure
                    // with reason no_template.
                    await RecordAsync(envelope, "no_template", ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "AutomationRuleBusSubscriber: dispatch threw for {Key}; envelope dropped",
                    envelope.AggregateKey);
                await RecordAsync(envelope, "dispatch_threw", ct).ConfigureAwait(false);
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation(
                "AutomationRuleBusSubscriber starting (Dispatch.IO RabbitMQ)");

            // Give the bus a beat to wire up topology before subscribing.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);

            // The method group works as the callback because HandleAsync already matches the bus
            // signature; the wildcard routing key takes every inbox.lifecycle.* event into one
            // queue.
            var subscription = await _bus.SubscribeAsync<InboxLifecycleEvent>(
                HandleAsync,
                new SubscriptionOptions { QueueName = "automation-rules", RoutingKey = "inbox.lifecycle.*" },
                stoppingToken).ConfigureAwait(false);

            _logger.LogInformation(
                "AutomationRuleBusSubscriber subscribed (id: {SubId})",
                subscription.SubscriptionId);

            // Parks until shutdown while the subscription delivers on its own callbacks.
            try { await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* host shutdown — expected */ }
            finally
            {
                // Not passed stoppingToken, which is already cancelled when this runs.
                await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }

        private sealed class RateBucket
        {
            public DateTime WindowStartUtc;
            public int Count;
        }
    }
}
