/*
 * Stores webhook registrations. They can be listed by plugin key or all together, fetched by
 * source id (the result is non-nullable), and the registration held for a source id can be
 * replaced whole.
 */
using ValraVan.Webhook.Contracts;

namespace ValraVan.Application.Abstractions.Webhooks;

public interface IWebhookRegistrationStore
{
    Task<IReadOnlyList<WebhookRegistration>> ListByPluginKeyAsync(string pluginKey, CancellationToken ct = default);
    Task<IReadOnlyList<WebhookRegistration>> ListAllAsync(CancellationToken ct = default);
    Task<WebhookRegistration> GetBySourceIdAsync(string sourceId, CancellationToken ct = default);

    Task ReplaceBySourceIdAsync(string sourceId, WebhookRegistration registration, CancellationToken ct = default);
}
