namespace ValraVan.Plugin.Abstractions.Webhooks;

/// <summary>
/// Plugin surface for inbound webhook events, keyed by <see cref="PluginKey"/>.
/// </summary>
public interface IPluginWebhookHandler
{
    /// <summary>
    /// Matches the key an incoming webhook event is routed by.
    /// </summary>
    string PluginKey { get; }

    Task HandleAsync(ValraVan.Webhook.Contracts.WebhookEvent evt, CancellationToken ct = default);
}
