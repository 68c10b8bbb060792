namespace ValraVan.Application.Pipeline.Workers;

using System.Text.Json;

using Dispatch;

using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Application.Heartbeat.Events;
using ValraVan.Application.Heartbeat.Models;
using ValraVan.Webhook.Contracts;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Delivery-agnostic handler for inbound webhooks.
///
/// Both deliveries carry the same <see cref="WebhookEvent"/> shape: the
/// gateway over RabbitMQ and the webhook hub over SignalR. They are
/// interchangeable from here on — the same handler, the same inbox, the same
/// event.
/// </summary>
public sealed class WebhookEventRouter
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IMemoryCache _dedup;
    private readonly IWorkspaceTenant _workspace;
    private readonly Microsoft.Extensions.Logging.ILogger<WebhookEventRouter> _logger;

    public WebhookEventRouter(
        IServiceScopeFactory scopeFactory,
        IMemoryCache dedup,
        IWorkspaceTenant workspace,
        ILogger<WebhookEventRouter> logger)
    {
        _scopeFactory = scopeFactory;
        _dedup = dedup;
        _workspace = workspace;
        _logger = logger;
    }

    /// <summary>
    /// Process one webhook event.
    ///
    /// CALLER-COMPLETES: this task finishes only once the event is settled —
    /// stored, or ignored as a duplicate.
    ///
    /// Transport consumers (RabbitMQ, SignalR) MUST treat it as a hard delivery
    /// boundary and not acknowledge until it completes.
    ///
    /// Throws on any storage failure, so the caller can leave the delivery
    /// unacknowledged and have it retried.
    /// </summary>
    /// <param name="evt">The event to route.</param>
    /// <param name="handlerCt">The delivery handler's cancellation token — cancels if the handler is abandoned past its timeout, or the consumer is stopping.</param>
    public async Task RouteAsync(WebhookEvent evt, CancellationToken handlerCt)
    {
        // Dedup — an event can arrive twice because its acknowledgement was
        // lost (the hub aborted mid-ack, say), not because it was delivered
        // twice. Both conditions are the same processing fact, so both ack.
        var dedupKey = $"webhook:{evt.WebhookId}";
        // Dedup lives only in this process's memory, so a restart or a second instance forgets
        // what was seen and the event is processed again.
        var seen = _dedup.TryGetValue(dedupKey, out _);

        // Only a fully processed event is marked seen, so a retry after a throw here runs the
        // whole pass again rather than being skipped.
        if (seen)
        {
            // This event is complete — the transport must acknowledge it, even
            // though no inbox item comes of it.
            return;
        }

        // Each event gets its own scope, so the scoped services are created and disposed per
        // delivery rather than shared across concurrent deliveries.
        using var scope = _scopeFactory.CreateScope();
        // The inbox write hands the event to its plugin's handler; the command space and the
        // inbox dispatch take part only where a host registers them.
        var commandSpace = scope.ServiceProvider.GetService<ICommandSpaceService>();
        var inboxItems = scope.ServiceProvider.GetRequiredService<IInboxItemService>();
        var inbox = scope.ServiceProvider.GetService<IInboxDispatchService>();

        // The event is stored under this workspace's tenant.
        evt = InWorkspace(evt);
        // Order matters: the event is ingested before the command space processes it and before
        // the drain, and a throw at any step stops the rest and leaves the event unmarked.
        await inboxItems.IngestAsync(evt, handlerCt).ConfigureAwait(false);
        if (commandSpace is not null) await commandSpace.ProcessWebhookAsync(evt, handlerCt).ConfigureAwait(false);
        if (inbox is not null) await inbox.DrainAsync(handlerCt).ConfigureAwait(false);

        // Marked seen only after the steps succeed; a redelivery within 15 minutes is then
        // acknowledged without work, and one after that is processed again.
        _dedup.Set(dedupKey, true, DedupTtl);

        // Success clears the pending marker; a throw above leaves it to expire
        // while the hub redelivers.
        _dedup.Remove(PendingKey.Of(evt.WebhookId));
    }

    private static readonly TimeSpan DedupTtl = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Every event ends up under the workspace's tenant, whatever tenant it was addressed to.
    /// </summary>
    private WebhookEvent InWorkspace(WebhookEvent evt)
    {
        var owner = _workspace.TenantId;

        // Ordinal comparison, so tenant ids differing only in case count as different and the
        // event is rewritten.
        if (string.Equals(evt.TenantId, owner, StringComparison.Ordinal))
        {
            return evt;
        }

        _logger.LogDebug("Webhook {WebhookId} addressed to '{Address}' stored under workspace tenant '{Tenant}'",
            evt.WebhookId, evt.TenantId, owner);

        // with, not a mutation: the delivery's record of the event stays as received.
        return evt with { TenantId = owner };
    }
}
