// AutomationApprovalBusSubscriber — edge driver for the approval-origin cases
// started by `AutomationRuleDispatcher.DispatchApprovalDecidedAsync`.
// Subscribes to `ApprovalDecided` on the bus and dispatches each envelope
// into the matching rule set.

using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using Dispatch.IO;

using ValraVan.Application.Abstractions.Approval;

namespace ValraVan.Workflow.Automation
{
    /// <summary>
    /// Hosted subscriber for the approval cross-aggregate seam. Subscribes
    /// to <c>ApprovalDecided</c> and forwards each envelope to
    /// <c>AutomationRuleDispatcher.DispatchApprovalDecidedAsync</c>.
    /// </summary>
    public sealed class AutomationApprovalBusSubscriber : BackgroundService
    {
        public const string QueueName = "automation-approval";

        private const int MaxEventsPerRequestPerWindow = 100;
        private static readonly TimeSpan CircuitWindow = TimeSpan.FromSeconds(60);

        private readonly IEventBus _bus;
        private readonly IServiceScopeFactory _scopes;
        private readonly ILogger<AutomationApprovalBusSubscriber> _logger;

        // RequestId → bucket; see AutomationRuleBusSubscriber for rationale.
        private readonly ConcurrentDictionary<string, RateBucket> _rate = new();

        public AutomationApprovalBusSubscriber(
            IEventBus bus,
            IServiceScopeFactory scopes,
            ILogger<AutomationApprovalBusSubscriber> logger)
        {
            _bus = bus;
            _scopes = scopes;
            _logger = logger;
        }

        /// <summary>
        /// Build the bus-subscription options for this subscriber.
        /// Internal for unit-test accessibility.
        /// </summary>
        internal static SubscriptionOptions BuildSubscriptionOptions() => new()
        {
            QueueName = QueueName,
        };

        /// <summary>
        /// Per-request_id circuit-breaker. Returns true when this
        /// envelope should be dropped; trips when N events for the same
        /// request_id arrive within the window.
        /// </summary>
        internal bool CircuitBreakerTripped(string requestId, DateTime nowUtc)
        {
            // Past 10,000 tracked keys the whole map is emptied rather than pruned, so memory
            // stays bounded but every key, including one mid-flood, starts again from a count of
            // zero.
            if (_rate.Count > 10_000) _rate.Clear();

            // Two racing first calls may each build a bucket; GetOrAdd keeps only one, and the
            // lock below makes the window reset and increment atomic per key.
            var bucket = _rate.GetOrAdd(requestId,
                _ => new RateBucket { WindowStartUtc = nowUtc });
            lock (bucket)
            {
                // Strictly greater: an event exactly 60 seconds after the window start still
                // counts in the old window. This is a fixed window, restarted by the first event
                // after it expires.
                if (nowUtc - bucket.WindowStartUtc > CircuitWindow)
                {
                    bucket.WindowStartUtc = nowUtc;
                    bucket.Count = 0;
                }
                bucket.Count++;
                // With a limit of 100, events 1 to 100 in a window pass and the 101st and later
                // are dropped until the window restarts.
                return bucket.Count > MaxEventsPerRequestPerWindow;
            }
        }

        /// <summary>
        /// Per-envelope work — entrypoint for tests AND the bus callback.
        /// </summary>
        internal async Task HandleAsync(
            ApprovalDecided evt,
            IServiceProvider sp,
            CancellationToken ct)
        {
            // Resolved from the caller's scope so the dispatcher and its dependencies live only
            // for this one envelope.
            var dispatcher = sp.GetRequiredService<AutomationRuleDispatcher>();
            var count = await dispatcher.DispatchApprovalDecidedAsync(evt, ct)
                                        .ConfigureAwait(false);
            if (count > 0)
            {
                _logger.LogInformation(
                    "AutomationApprovalBusSubscriber: {Count} case(s) started for approval {RequestId} ({Status})",
                    count, evt.RequestId, evt.Status);
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation(
                "AutomationApprovalBusSubscriber starting (Dispatch.IO RabbitMQ)");

            // Give the bus a beat to wire up topology before subscribing.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);

            // The breaker runs before a scope is created, so a flood of dropped envelopes costs no
            // DI scope or dispatcher.
            var subscription = await _bus.SubscribeAsync<ApprovalDecided>(
                async (evt, ct) =>
                {
                    if (CircuitBreakerTripped(evt.RequestId, DateTime.UtcNow))
                    {
                        _logger.LogWarning(
                            "AutomationApprovalBusSubscriber: CIRCUIT BREAKER tripped for {RequestId}; dropping",
                            evt.RequestId);
                        return;
                    }

                    // One scope per envelope; it is disposed when the callback returns, after
                    // HandleAsync has finished.
                    using var scope = _scopes.CreateScope();
                    try
                    {
                        await HandleAsync(evt, scope.ServiceProvider, ct)
                              .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "AutomationApprovalBusSubscriber: dispatch threw for approval {RequestId}; envelope dropped",
                            evt.RequestId);
                    }
                },
                BuildSubscriptionOptions(),
                stoppingToken).ConfigureAwait(false);

            _logger.LogInformation(
                "AutomationApprovalBusSubscriber subscribed (id: {SubId})",
                subscription.SubscriptionId);

            // Keeps the service alive until shutdown; the subscription delivers on its own
            // callbacks meanwhile.
            try { await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* host shutdown */ }
            finally
            {
                // CancellationToken.None because stoppingToken is already cancelled here and would
                // abort the unsubscribe.
                await subscription.UnsubscribeAsync(CancellationToken.None)
                                  .ConfigureAwait(false);
            }
        }

        private sealed class RateBucket
        {
            public DateTime WindowStartUtc;
            public int Count;
        }
    }
}
