/*
 * Receives inbox item events from the event bus and decides, per user, whether to hand each alert
 * to that user's pinned agent or to ask the user to confirm it. Each message gets its own DI
 * scope; events carrying the tenant broadcast user id are copied once per subscribed user before
 * routing. Only "escalate" items whose pinned agent is Online are dispatched; a failed dispatch is
 * retried once on a background task after a random 15–30 minute delay, and a second failure ends
 * in a confirm prompt marked as failed. Attempt counts live in one shared dictionary keyed by item
 * id alone, so fanned-out copies of one item share a count.
 */
using System.Collections.Concurrent;

using Dispatch.IO;

using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Inbox.Contracts;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Bridges background heartbeat alerts to the user's active surface.
/// Consumes <see cref="InboxItemEmitted"/> events and routes them:
///   1. If the event has a parent item or a silent tier, skip entirely.
///   2. Otherwise check the per-user bridge-agent pin.
///      - If the tier is an escalation and the pinned agent is running, dispatch
///        the suggestion to it. Up to 2 attempts; on total failure, fall back
///        to confirm.
///      - Otherwise, push a confirm-prompt via <see cref="IUserActionPrompter"/>
///        for the user to trigger it manually.
/// </summary>
public sealed class HeartbeatChatOrchestrator : BackgroundService
{
    /// <summary>
    /// Counts the first try, so a failed first dispatch schedules one retry and a failed retry
    /// falls back to the confirm prompt.
    /// </summary>
    private const int MaxAttempts = 2;
    /// <summary>
    /// Lower bound of the uniform random retry delay; RetryMax is the upper bound.
    /// </summary>
    private static readonly TimeSpan RetryMin = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RetryMax = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A UserId equal to this value marks a tenant-wide event that is fanned out to subscribed
    /// users instead of routed to one user.
    /// </summary>
    private const string TenantBroadcastSentinel = "__tenant__";

    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<HeartbeatChatOrchestrator> _logger;

    // Tracks dispatch attempts per inbox item; cleared on success.
    private readonly ConcurrentDictionary<Guid, int> _attempts = new();

    public HeartbeatChatOrchestrator(
        IEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        ILogger<HeartbeatChatOrchestrator> logger)
    {
        _eventBus = eventBus;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellable, so a stop request during this wait ends ExecuteAsync before any
        // subscription exists and the finally block below is never reached.
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);

        _logger.LogInformation("HeartbeatChatOrchestrator starting (Dispatch.IO RabbitMQ)");

        // In RabbitMQ topic routing each * matches exactly one dot-separated word, so only
        // three-word keys starting with "inbox" reach this queue.
        var subscription = await _eventBus.SubscribeAsync<InboxItemEmitted>(
            HandleAsync,
            new SubscriptionOptions
            {
                QueueName = "heartbeat-chat-orchestrator",
                RoutingKey = "inbox.*.*"
            },
            stoppingToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Subscribed to InboxItemEmitted (id: {SubId})", subscription.SubscriptionId);

        try
        {
            try
            {
                // Parks the service until shutdown; the cancellation is swallowed so that the
                // finally block unsubscribes and logs a normal stop.
                await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // Uses CancellationToken.None because stoppingToken is already cancelled here and
            // would abort the unsubscribe.
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("HeartbeatChatOrchestrator stopped");
        }
    }

    private async Task HandleAsync(InboxItemEmitted evt, CancellationToken ct)
    {
        // Skips items with a parent item, a missing or "silent" tier, or a missing tenant id.
        if (HeartbeatTriageFilter.ShouldSkip(evt))
        {
            _logger.LogDebug(
                "Heartbeat orchestrator: skipping inbox item {Item} (Tier={Tier}, Parent={Parent})",
                evt.ItemId, evt.Tier ?? "<null>", evt.ParentItemId?.ToString() ?? "<null>");
            return;
        }

        // The scope and its services are disposed when this handler returns, which is why the
        // delayed retry builds its own scope.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var pinStore = scope.ServiceProvider.GetRequiredService<IUserBridgePinStore>();
        var registry = scope.ServiceProvider.GetRequiredService<IAgentRegistry>();
        var dispatcher = scope.ServiceProvider.GetRequiredService<IUserAgentDispatcher>();
        var prompter = scope.ServiceProvider.GetRequiredService<IUserActionPrompter>();

        // Tenant-wide event: fan out to every subscribed user.
        if (string.Equals(evt.UserId, TenantBroadcastSentinel, StringComparison.Ordinal))
        {
            // Users are handled one after another; an empty list means the event produces no
            // prompt or dispatch at all.
            foreach (var uid in await prompter.ListSubscribedUsersAsync(evt.TenantId, ct).ConfigureAwait(false))
            {
                // The with expression copies the event and replaces only UserId, so ItemId and
                // tier stay the same for every user.
                var fanned = evt with { UserId = uid };
                await DispatchOrPromptAsync(
                    fanned, pinStore, registry, dispatcher, prompter, ct)
                    .ConfigureAwait(false);
            }
            return;
        }

        await DispatchOrPromptAsync(
            evt, pinStore, registry, dispatcher, prompter, ct)
            .ConfigureAwait(false);
    }

    private async Task DispatchOrPromptAsync(
        InboxItemEmitted evt,
        IUserBridgePinStore pinStore,
        IAgentRegistry registry,
        IUserAgentDispatcher dispatcher,
        IUserActionPrompter prompter,
        CancellationToken ct)
    {
        // The pin may be null or empty; either case leads to the confirm prompt.
        var pinAgentId = await pinStore
            .GetAsync(evt.TenantId, evt.UserId, ct)
            .ConfigureAwait(false);

        // Stays false for a missing pin, a missing card, or any status but Online, which all lead
        // to the confirm prompt.
        var canAutoDispatch = false;

        // Only escalations auto-dispatch; every other tier prompts the user.
        var isAutoTriageTier =
            string.Equals(evt.Tier, "escalate", StringComparison.OrdinalIgnoreCase);

        // Compared ignoring case, so "Escalate" and "ESCALATE" also qualify.
        if (isAutoTriageTier)
        {
            // Probe presence: the pinned agent must be Online.
            if (!string.IsNullOrEmpty(pinAgentId))
            {
                // A registry lookup happens only for escalations with a pin; a null card or any
                // status other than Online keeps canAutoDispatch false.
                var card = await registry.GetAsync(pinAgentId, ct).ConfigureAwait(false);
                canAutoDispatch = card is not null && card.Status is AgentStatus.Online;
            }
        }

        if (canAutoDispatch)
        {
            // The null-forgiving operator holds because canAutoDispatch can only be true after the
            // pin was checked as non-empty.
            await TryDispatchAsync(evt, pinAgentId!, dispatcher, prompter, ct)
                .ConfigureAwait(false);
        }
        else
        {
            // Fall back to manual confirm: bridge offline, tier not auto-triage, or no pin.
            var prompt = HeartbeatPromptFactory.BuildPrompt(evt, dispatchFailed: false);
            // dispatchFailed is false here because no dispatch was tried.
            await prompter.PromptAsync(prompt, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Heartbeat orchestrator: confirm-prompted user {User}/{Tenant} for inbox {Item} (tier={Tier}, pin={Pin})",
                evt.UserId, evt.TenantId, evt.ItemId, evt.Tier, pinAgentId ?? "(none)");
        }
    }

    private async Task TryDispatchAsync(
        InboxItemEmitted evt,
        string agentId,
        IUserAgentDispatcher dispatcher,
        IUserActionPrompter prompter,
        CancellationToken ct)
    {
        // The first call for an item inserts 1; the scheduled retry finds that entry and raises it
        // to 2, which reaches MaxAttempts.
        var attempt = _attempts.AddOrUpdate(evt.ItemId, 1, (_, n) => n + 1);
        var agentPrompt = HeartbeatPromptFactory.BuildAgentPrompt(evt);
        var request = new UserDispatchRequest
        {
            TenantId = evt.TenantId,
            UserId = evt.UserId,
            AgentId = agentId,
            InboxItemId = evt.ItemId,
            Prompt = agentPrompt,
        };

        // Exceptions from the dispatcher are not caught in this method and propagate to its
        // caller.
        var result = await dispatcher.DispatchAsync(request, ct).ConfigureAwait(false);

        if (result.Ok)
        {
            // Clearing the entry on success means a later event with the same item id starts again
            // at attempt 1.
            _attempts.TryRemove(evt.ItemId, out _);
            _logger.LogInformation(
                "Heartbeat orchestrator: dispatched inbox {Item} to agent {Agent} for {User}/{Tenant} (attempt {Attempt})",
                evt.ItemId, agentId, evt.UserId, evt.TenantId, attempt);
            return;
        }

        // Dispatch failed; retry once after a randomized delay.
        if (attempt < MaxAttempts)
        {
            // Picks a delay uniformly in [15, 30) minutes; for example NextDouble 0.5 gives 0.5 ×
            // 15 + 15 = 22.5 minutes.
            var delay = TimeSpan.FromMinutes(
                Random.Shared.NextDouble() * (RetryMax.TotalMinutes - RetryMin.TotalMinutes) + RetryMin.TotalMinutes);
            _logger.LogWarning(
                "Heartbeat orchestrator: dispatch failed for inbox {Item} attempt {Attempt} ({Err}) — retrying in {Delay}",
                evt.ItemId, attempt, result.Error, delay);

            // Fire-and-forget: the handler returns right away, and the retry reuses the captured
            // agent id without checking the agent's status again.
            _ = Task.Run(async () =>
            {
                // If ct is cancelled during the wait, this throws and the retry never runs.
                await Task.Delay(delay, ct).ConfigureAwait(false);
                await using var retryScope = _scopeFactory.CreateAsyncScope();
                var retryDispatcher = retryScope.ServiceProvider.GetRequiredService<IUserAgentDispatcher>();
                var retryPrompter = retryScope.ServiceProvider.GetRequiredService<IUserActionPrompter>();
                await TryDispatchAsync(evt, agentId, retryDispatcher, retryPrompter, ct).ConfigureAwait(false);
            }, ct);
        }
        else
        {
            // The counter is removed before prompting, so the item's entry does not outlive its
            // last attempt.
            _attempts.TryRemove(evt.ItemId, out _);
            _logger.LogWarning(
                "Heartbeat orchestrator: dispatch exhausted for inbox {Item} after {Attempts} attempts — falling back to confirm",
                evt.ItemId, attempt);

            // dispatchFailed true lets the prompt show that automatic dispatch was tried and gave
            // up.
            var prompt = HeartbeatPromptFactory.BuildPrompt(evt, dispatchFailed: true);
            await prompter.PromptAsync(prompt, ct).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Pure helpers extracted from <see cref="HeartbeatChatOrchestrator"/> for unit-test access.
/// </summary>
internal static class HeartbeatPromptFactory
{
    /// <summary>
    /// A null tier becomes "note"; items routed by the orchestrator always have a tier, since the
    /// filter skips empty ones.
    /// </summary>
    public static UserActionPrompt BuildPrompt(InboxItemEmitted evt, bool dispatchFailed) =>
        new()
        {
            TenantId = evt.TenantId,
            UserId = evt.UserId,
            InboxItemId = evt.ItemId,
            Title = evt.Title,
            Summary = evt.Summary,
            Tier = evt.Tier ?? "note",
            SuggestedAction = evt.SuggestedAction,
            SuggestedOperation = evt.SuggestedOperation,
            DispatchFailed = dispatchFailed,
        };

    /// <summary>
    /// Flattens the inbox envelope into a single plain-text prompt string for the
    /// receiving agent.
    /// </summary>
    public static string BuildAgentPrompt(InboxItemEmitted evt)
    {
        // Tier, Source and Title lines are always written, even when empty; the other fields add a
        // line only when non-empty, and a fixed instruction closes the text.
        var sb = new System.Text.StringBuilder(capacity: 512);
        sb.Append("[Heartbeat triage — auto-dispatched]\n");
        sb.Append("Tier: ").Append(evt.Tier).Append('\n');
        sb.Append("Source: ").Append(evt.Source).Append('\n');
        sb.Append("Title: ").Append(evt.Title).Append('\n');
        if (!string.IsNullOrEmpty(evt.Summary))
            sb.Append("Summary: ").Append(evt.Summary).Append('\n');
        if (!string.IsNullOrEmpty(evt.SuggestedAction))
            sb.Append("Suggested action: ").Append(evt.SuggestedAction).Append('\n');
        if (!string.IsNullOrEmpty(evt.SuggestedOperation))
            sb.Append("Suggested operation: ").Append(evt.SuggestedOperation).Append('\n');
        if (!string.IsNullOrEmpty(evt.CorrelationId))
            sb.Append("Correlation: ").Append(evt.CorrelationId).Append('\n');
        sb.Append("\nAct on this. Be concise. If you need approval, ask in chat.");
        return sb.ToString();
    }
}
