using Dispatch.IO;
using ValraVan.Inbox.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Tells a user's bound chat about a new inbox item that no triage tier was set on. The heartbeat
/// leaves untriaged items alone (it prompts only on a tier), so without this they would arrive
/// unannounced. Child items and items not addressed to a single user are skipped.
/// </summary>
public sealed class TelegramTriageNotifier : BackgroundService
{
    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TelegramTriageNotifier> _logger;

    public TelegramTriageNotifier(IEventBus eventBus, IServiceScopeFactory scopeFactory, ILogger<TelegramTriageNotifier> logger)
    {
        _eventBus = eventBus;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the broker connection come up before subscribing.
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        var subscription = await _eventBus.SubscribeAsync<InboxItemEmitted>(
            HandleAsync, new SubscriptionOptions { QueueName = "telegram-triage-notifier" }, stoppingToken);
        try
        {
            try { await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken); }
            catch (OperationCanceledException) { }
        }
        finally
        {
            await subscription.UnsubscribeAsync(CancellationToken.None);
        }
    }

    private async Task HandleAsync(InboxItemEmitted evt, CancellationToken ct)
    {
        // Sentinel addressees ("__tenant__", pools) start with '_'.
        if (!string.IsNullOrEmpty(evt.Tier) || evt.ParentItemId.HasValue
            || string.IsNullOrEmpty(evt.UserId) || evt.UserId.StartsWith('_'))
            return;

        using var scope = _scopeFactory.CreateScope();
        var sp = scope.ServiceProvider;
        var to = await TelegramRecipient.ResolveAsync(sp.GetRequiredService<ITelegramBindingStore>(),
            sp.GetRequiredService<ITelegramRuntimeConfig>(), evt.UserId, evt.TenantId, ct);
        if (to is null) return;

        var text = "📥 New in your inbox: " + evt.Title +
                   (string.IsNullOrEmpty(evt.Source) ? "" : " [" + evt.Source + "]");
        if (!await sp.GetRequiredService<ITelegramClient>().SendMessageWithTokenAsync(to.BotToken, to.Binding.ChatId, text, parseMode: null, ct))
            _logger.LogWarning("Inbox notice for item {Item} not delivered to chat {Chat}", evt.ItemId, to.Binding.ChatId);
    }
}
