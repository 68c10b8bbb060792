/*
 * Ensures once at host start that the webhook registration store holds an active telegram source
 * whose API key and header match the configured Telegram webhook secret, and announces any write
 * it makes. Nothing happens unless Telegram runs on webhooks with a non-empty secret. The existing
 * registration is read from a fresh scope, and a matching one ends the work. Otherwise a
 * replacement that keeps the old display name, tenant, IP ranges and creation time is stored, and
 * then a Created or Updated change event is published.
 */
using Dispatch;
using Microsoft.Extensions.Options;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Application.Abstractions.Webhooks;
using ValraVan.Plugin.Telegram;
using ValraVan.Webhook.Contracts;

namespace ValraVan.Api.Services;

/// <summary>
/// At start-up, when Telegram runs on webhooks, keeps the gateway's <c>telegram</c> webhook source
/// registered for this tenant: an API-key registration checking Telegram's secret-token header
/// against the configured webhook secret. An unchanged registration is left alone.
/// </summary>
public sealed class TelegramGatewayRegistrationService : BackgroundService
{
    /// <summary>The webhook source (and public path segment) Telegram posts to.</summary>
    public const string SourceId = "telegram";

    /// <summary>The header Telegram carries the <c>secret_token</c> of <c>setWebhook</c> in.</summary>
    public const string SecretHeader = "X-Telegram-Bot-Api-Secret-Token";

    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<TelegramOptions> _telegram;
    private readonly IOptions<TenantHostingOptions> _tenant;
    private readonly ILogger<TelegramGatewayRegistrationService> _logger;

    public TelegramGatewayRegistrationService(
        IServiceScopeFactory scopes,
        IOptions<TelegramOptions> telegram,
        IOptions<TenantHostingOptions> tenant,
        ILogger<TelegramGatewayRegistrationService> logger)
    {
        _scopes = scopes;
        _telegram = telegram;
        _tenant = tenant;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = _telegram.Value;
        // With polling or no secret configured, the store is not touched, so any earlier
        // registration stays as it is.
        if (options.Transport != TelegramTransport.Webhook || string.IsNullOrEmpty(options.WebhookSecret))
            return;
        try
        {
            // Hosted services live for the whole host, so the store and publisher are resolved
            // from a scope that is disposed when this pass ends.
            await using var scope = _scopes.CreateAsyncScope();
            var store = scope.ServiceProvider.GetRequiredService<IWebhookRegistrationStore>();
            var existing = await store.GetBySourceIdAsync(SourceId, stoppingToken);
            // All three must hold for the write to be skipped: a rotated secret changes ApiKey,
            // and an inactive record is rewritten as active.
            if (existing is { IsActive: true }
                && existing.ApiKey == options.WebhookSecret
                && existing.ApiKeyHeader == SecretHeader)
                return;

            var now = DateTime.UtcNow;
            // Tenant comes from hosting options first, then the stored record, else the empty
            // string; a first registration gets CreatedAt now and UpdatedAt null.
            var registration = new WebhookRegistration
            {
                SourceId = SourceId,
                DisplayName = existing?.DisplayName ?? "Telegram webhook",
                PluginKey = SourceId,
                TenantId = _tenant.Value.Id ?? existing?.TenantId ?? string.Empty,
                ApiKey = options.WebhookSecret,
                ApiKeyHeader = SecretHeader,
                Algorithm = "hmac-sha256",
                SignatureHeader = SecretHeader,
                AllowedIpRanges = existing?.AllowedIpRanges,
                IsActive = true,
                CreatedAt = existing?.CreatedAt ?? now,
                UpdatedAt = existing is null ? null : now,
            };
            // Replace comes before publish, so the event describes what was stored and a failed
            // write publishes nothing.
            await store.ReplaceBySourceIdAsync(SourceId, registration, stoppingToken);
            await scope.ServiceProvider.GetRequiredService<IPublisher>().PublishAsync(new WebhookRegistrationChanged
            {
                SourceId = SourceId,
                ChangeType = existing is null ? RegistrationChangeType.Created : RegistrationChangeType.Updated,
                Registration = registration,
            }, stoppingToken);
            _logger.LogInformation("Telegram webhook source registered with the gateway");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates; any other failure is only
            // logged and not retried.
            _logger.LogWarning(ex, "Telegram webhook source could not be registered with the gateway");
        }
    }
}
