using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Webhooks;
using ValraVan.Webhook.Contracts;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.GitHub.Webhooks;

/// <summary>
/// Files each verified GitHub delivery into the inbox: the aggregate named by
/// <see cref="GitHubWebhookTranslator"/> is created on first sight and the event is attached to
/// it. Failures are logged, never thrown back at the delivery.
/// </summary>
public sealed class GitHubWebhookHandler : IPluginWebhookHandler
{
    private readonly IInboxAggregateStore _aggregates;
    private readonly ILogger<GitHubWebhookHandler> _logger;

    public GitHubWebhookHandler(IInboxAggregateStore aggregates, ILogger<GitHubWebhookHandler> logger)
    {
        _aggregates = aggregates;
        _logger = logger;
    }

    /// <summary>Equals the webhook endpoint key.</summary>
    public string PluginKey => "github";

    public async Task HandleAsync(WebhookEvent evt, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(evt.TenantId) || evt.RawPayload.Length == 0)
        {
            _logger.LogWarning("GitHub webhook {Delivery} has no tenant or no payload; skipped", evt.WebhookId);
            return;
        }

        GitHubWebhookActivity? activity;
        try
        {
            using var doc = JsonDocument.Parse(evt.RawPayload);
            activity = GitHubWebhookTranslator.Translate(evt.EventType, doc.RootElement, evt.WebhookId);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "GitHub webhook {Delivery} ({Event}) payload is malformed; skipped", evt.WebhookId, evt.EventType);
            return;
        }

        if (activity is null)
        {
            _logger.LogDebug("GitHub webhook {Delivery}: event {Event} is not filed", evt.WebhookId, evt.EventType);
            return;
        }

        try
        {
            await _aggregates.GetOrCreateAsync(evt.TenantId, activity.AggregateKey, _ => Task.FromResult(activity.Head), ct)
                .ConfigureAwait(false);
            var childId = await _aggregates.AttachEventAsync(evt.TenantId, activity.AggregateKey, activity.Child, ct)
                .ConfigureAwait(false);
            _logger.LogInformation("GitHub webhook {Event} → {Key} child {Child}", evt.EventType, activity.AggregateKey, childId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A redelivery hits UNIQUE (tenant_id, source, source_id) and lands here too.
            _logger.LogError(ex, "Failed to file GitHub webhook {Delivery} under {Key}", evt.WebhookId, activity.AggregateKey);
        }
    }
}
