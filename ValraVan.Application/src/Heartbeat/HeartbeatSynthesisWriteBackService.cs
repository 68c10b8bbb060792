using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;

using Dispatch.IO;

using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Inbox;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Write-back completion half. Closes the heartbeat escalation loop by
/// appending the agent's synthesis <em>text</em> back to the aggregate that carried the
/// original alert.
///
/// <para>
/// <b>Correlation:</b> escalations are dispatched with
/// <c>focusKey = "heartbeat:" + tenantId</c>, which comes back on the resulting
/// <see cref="PromptCompleted"/>. We map back to the tenant and target the heartbeat
/// <em>pulse</em> aggregate (<c>heartbeat:health:{tenantId}</c>) — synthesized text is a
/// <em>new activity on the triggering aggregate</em>, not a child issue.
/// </para>
///
/// <para>
/// Activity <c>PayloadJson</c> carries both <c>agentId</c> and <c>synthesisText</c> so
/// consumers can render the synthesis without re-fetching the run.
/// </para>
/// </summary>
public sealed class HeartbeatSynthesisWriteBackService : BackgroundService
{
    public const string FocusKeyPrefix = "heartbeat:";

    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<HeartbeatSynthesisWriteBackService> _logger;

    public HeartbeatSynthesisWriteBackService(
        IEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        ILogger<HeartbeatSynthesisWriteBackService> logger)
    {
        _eventBus = eventBus;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);

        _logger.LogInformation("HeartbeatSynthesisWriteBackService starting (Dispatch.IO RabbitMQ)");

        // No routing key is set, unlike the orchestrator's subscription; every PromptCompleted is
        // filtered by focus key in HandleAsync.
        var subscription = await _eventBus.SubscribeAsync<PromptCompleted>(
            HandleAsync,
            new SubscriptionOptions { QueueName = "heartbeat-synthesis-writeback" },
            stoppingToken).ConfigureAwait(false);

        _logger.LogInformation("Subscribed to PromptCompleted (id: {SubId})", subscription.SubscriptionId);

        try
        {
            try
            {
                await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // Uses CancellationToken.None because stoppingToken is already cancelled at this
            // point.
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("HeartbeatSynthesisWriteBackService stopped");
        }
    }

    internal async Task HandleAsync(PromptCompleted evt, CancellationToken ct)
    {
        // Only focus keys beginning with "heartbeat:" are handled; all other completions are
        // ignored without logging.
        if (evt.FocusKey is null || !evt.FocusKey.StartsWith(FocusKeyPrefix, StringComparison.Ordinal))
            return;
        // For "heartbeat:t1" this yields "t1".
        var tenantId = evt.FocusKey[FocusKeyPrefix.Length..];
        // A colon in the rest marks a nested key such as "heartbeat:health:t1", which is not a
        // per-tenant escalation key.
        if (string.IsNullOrWhiteSpace(tenantId) || tenantId.Contains(':'))
        {
            _logger.LogDebug(
                "HeartbeatSynthesisWriteBack: focusKey {FocusKey} is not a per-tenant escalation key — skipping",
                evt.FocusKey);
            return;
        }

        // Synthesis lands on the heartbeat pulse aggregate.
        var aggregateKey = "heartbeat:health:" + tenantId;

        using var scope = _scopeFactory.CreateScope();
        // GetService, not GetRequiredService: a host without an aggregate store skips write-back
        // instead of throwing.
        var store = scope.ServiceProvider.GetService<IInboxAggregateStore>();
        if (store is null)
        {
            _logger.LogDebug("No IInboxAggregateStore registered — skipping heartbeat synthesis write-back");
            return;
        }

        // Load and save failures are logged and dropped, so a bad completion never faults the
        // subscription handler.
        ValraVan.Domain.Inbox.InboxAggregate? aggregate;
        try
        {
            aggregate = await store.GetByKeyAsync(tenantId, aggregateKey, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "HeartbeatSynthesisWriteBack: failed to load aggregate {Key} for tenant {Tenant}",
                aggregateKey, tenantId);
            return;
        }
        if (aggregate is null)
        {
            _logger.LogDebug(
                "HeartbeatSynthesisWriteBack: no heartbeat aggregate {Key} for tenant {Tenant} — skipping",
                aggregateKey, tenantId);
            return;
        }

        // Activity carries the actual text — the agent's reply — plus its status and error.
        var payload = JsonSerializer.Serialize(new
        {
            agentId = evt.AgentId,
            status = evt.Status,
            synthesisText = evt.Text,
            error = evt.Error,
        });

        try
        {
            // The sequence is one past the loaded lifecycle sequence, e.g. 7 becomes 8; two
            // completions handled from the same loaded state get the same sequence.
            await store.SaveActivityAsync(
                tenantId: tenantId,
                aggregateId: aggregate.Id,
                aggregateKey: aggregateKey,
                source: "heartbeat",
                action: "agent_synthesis",
                actor: string.IsNullOrEmpty(evt.AgentId) ? "agent" : evt.AgentId,
                actorUserId: null,
                at: evt.CompletedAtUtc,
                lifecycleSequence: aggregate.Lifecycle.LifecycleSequence + 1,
                detailsJson: payload,
                ct: ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Heartbeat synthesis written back to aggregate {Key} (agent {Agent}, status {Status})",
                aggregateKey, evt.AgentId, evt.Status);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "HeartbeatSynthesisWriteBack: failed to append synthesis activity to {Key} (best-effort)",
                aggregateKey);
        }
    }
}
