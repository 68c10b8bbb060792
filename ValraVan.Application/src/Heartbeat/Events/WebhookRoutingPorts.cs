using ValraVan.Webhook.Contracts;

namespace ValraVan.Application.Heartbeat.Events;

/// <summary>
/// Stores an inbound webhook event as an inbox item (first step of webhook routing).
/// </summary>
public interface IInboxItemService
{
    Task IngestAsync(WebhookEvent evt, CancellationToken ct);
}

/// <summary>
/// Runs the command space's handling of an inbound webhook event once it is stored.
/// </summary>
public interface ICommandSpaceService
{
    Task ProcessWebhookAsync(WebhookEvent evt, CancellationToken ct);
}

/// <summary>
/// Delivers the inbox items waiting for dispatch.
/// </summary>
public interface IInboxDispatchService
{
    Task DrainAsync(CancellationToken ct);
}

/// <summary>
/// Cache key of the marker that a webhook delivery is still being processed.
/// </summary>
public static class PendingKey
{
    public static string Of(string webhookId) => $"webhook:pending:{webhookId}";
}
