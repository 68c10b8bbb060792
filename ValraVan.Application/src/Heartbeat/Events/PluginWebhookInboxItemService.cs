using Microsoft.Extensions.Logging;
using ValraVan.Plugin.Abstractions.Webhooks;
using ValraVan.Webhook.Contracts;

namespace ValraVan.Application.Heartbeat.Events;

/// <summary>
/// Files an inbound webhook event into the inbox by handing it to the
/// <see cref="IPluginWebhookHandler"/> of the plugin that owns its source (matched on
/// <see cref="IPluginWebhookHandler.PluginKey"/>); the plugin decides the inbox item it becomes.
/// An event no plugin handles is logged and left.
/// </summary>
public sealed class PluginWebhookInboxItemService(
    IEnumerable<IPluginWebhookHandler> handlers,
    ILogger<PluginWebhookInboxItemService> logger) : IInboxItemService
{
    public async Task IngestAsync(WebhookEvent evt, CancellationToken ct)
    {
        var handled = false;
        foreach (var handler in handlers.Where(h => string.Equals(h.PluginKey, evt.PluginKey, StringComparison.OrdinalIgnoreCase)))
        {
            await handler.HandleAsync(evt, ct).ConfigureAwait(false);
            handled = true;
        }

        if (!handled)
            logger.LogInformation("Webhook {WebhookId} from source {SourceId}: no handler for plugin '{PluginKey}'",
                evt.WebhookId, evt.SourceId, evt.PluginKey);
    }
}
