using ValraVan.Webhook.Contracts;

namespace ValraVan.Application.Abstractions.Webhooks;

/// <summary>
/// Builds this server's webhook registrations, which are pushed to the gateway on each connect.
/// </summary>
public interface IWebhookCatalogService
{
    Task<IReadOnlyList<WebhookRegistration>> BuildRegistrationsAsync(CancellationToken ct);
}
