using Dispatch.IO;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Renders live activity into the single progress message posted for each run,
/// from the tool progress the agent emits while it works
/// (<c>agent.hooks.tool_end</c>).
///
/// The relay never speaks to the messenger's servers directly. It hands each
/// activity to <see cref="ITelegramRunStatus"/>, which folds it into per-run
/// state, and that state is rendered into one message — edited in place as the
/// run progresses and finished on <see cref="TelegramResponseRelay"/>.
///
/// Rendering is rate limited per run: every call edits the progress message
/// directly, and a chatty run would otherwise flood it. Coalescing happens in
/// the shared cache: <see cref="ITelegramRunStatus.CountToolAsync"/> keeps the
/// true total on every event, and only a caller that wins
/// <see cref="ITelegramRunStatus.TryTakeRedrawSlotAsync"/> renders — at most one
/// edit per run within the interval, whichever replica handles the event.
///
/// Progress reaches this relay only for runs published as
/// <see cref="PromptSource.Conversational"/> — API and webhook callers receive
/// their events over the API — so every event here already came from a Telegram
/// user typing in a chat, and the reply address addresses the chat back.
/// </summary>
public sealed class TelegramProgressRelay : BackgroundService
{
    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TelegramProgressRelay> _logger;

    public TelegramProgressRelay(
        IEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        ILogger<TelegramProgressRelay> logger)
    {
        _eventBus = eventBus;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait for the broker connection to be ready before subscribing.
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        _logger.LogInformation("TelegramProgressRelay starting (Dispatch.IO RabbitMQ)");

        // Subscribe via Dispatch.IO. The bus handles serialization, retry, and
        // ack/nack on our behalf.
        var subscription = await _eventBus.SubscribeAsync<PromptProgress>(
            HandleAsync,
            new SubscriptionOptions { QueueName = "telegram-progress-relay" },
            stoppingToken);

        _logger.LogInformation("Subscribed to PromptProgress (id: {SubId})", subscription.SubscriptionId);

        try
        {
            // Parks until shutdown; the cancellation that ends the wait is expected, so it is
            // swallowed and only the finally block runs.
            try { await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken); }
            catch (OperationCanceledException) { }
        }
        finally
        {
            // Unsubscribes with CancellationToken.None because stoppingToken is already cancelled
            // here and would abort the unsubscribe.
            await subscription.UnsubscribeAsync(CancellationToken.None);
            _logger.LogInformation("TelegramProgressRelay stopped");
        }
    }

    private async Task HandleAsync(PromptProgress evt, CancellationToken ct)
    {
        _logger.LogInformation("Progress relay received {EventType} for run {RequestId} → {ReplyTo}",
            evt.EventType, evt.RequestId, evt.ReplyTo);

        // Events whose ReplyTo is not a parsable chat address are dropped silently; they belong to
        // another channel.
        if (!TelegramChannel.TryParseReplyAddress(evt.ReplyTo, out var chatId))
            return;

        // Every Redis key is built from the request id, so without one there is no per-run state
        // to count or edit.
        if (string.IsNullOrEmpty(evt.RequestId))
        {
            _logger.LogDebug("Progress for chat {ChatId} has no requestId — cannot group it into a status line",
                chatId);
            return;
        }

        // A scope per event, because the stores and client are resolved as scoped services while
        // this relay lives as a singleton.
        using var scope = _scopeFactory.CreateScope();
        var status = scope.ServiceProvider.GetRequiredService<ITelegramRunStatus>();

        // Keep an exact count of completed tool calls. Only renders are
        // rate-limited — a dropped edit leaves a stale total, and the next tool
        // call would never repair it.
        var toolCount = string.Equals(evt.EventType, "tool_end", StringComparison.Ordinal)
            ? await status.CountToolAsync(evt.RequestId, ct)
            : await status.GetToolCountAsync(evt.RequestId, ct);

        // Only one caller per run per interval renders; the rest are coalesced
        // into the next edit rather than flooding the messenger. An unrendered
        // snapshot is no loss — the next rendered event repeats the line.
        if (!await status.TryTakeRedrawSlotAsync(evt.RequestId, ct))
            return;

        // Read after winning the slot, so the id reflects any message another replica opened since
        // the last render.
        var existing = await status.GetMessageIdAsync(evt.RequestId, ct);

        // Resolved only after the gate, so coalesced events skip the binding and config lookups
        // entirely.
        var (bindings, runtime, client) = Resolve(scope);

        var binding = await bindings.GetByChatAsync(chatId, ct);
        // A chat with no bound user, or a user whose bot is not configured, gets no progress
        // display; the event is simply dropped.
        if (binding is null) return;

        var cfg = await runtime.GetForUserAsync(binding.UserId, binding.TenantId, ct: ct);
        if (!cfg.IsConfigured) return;

        // toolCount was read before the gate, so the line shows the total as of this event even if
        // other replicas incremented since.
        var line = TelegramProgressLine.Working(evt, toolCount);

        if (existing is { } messageId)
        {
            // Plain text (mode null), so tool names in the line need no Markdown escaping.
            await client.EditMessageTextAsync(cfg.BotToken, chatId, messageId, line, parseMode: null, ct);
            return;
        }

        // First activity for this run with no message opened yet: post the
        // progress message and record it so this and the other replicas edit
        // rather than stack another message. The Redis key appears only then,
        // so a reader that finds it may treat the status as live.
        var sent = await client.SendMessageReturningIdAsync(cfg.BotToken, chatId, line, parseMode: null, ct);
        // A failed send leaves no message key, so the next rendered event tries to open a message
        // again.
        if (sent is { } openedMessageId)
        {
            // Two replicas that both find no id within separate intervals could each post a
            // message; the gate makes that rare, not impossible.
            await status.SetMessageIdAsync(evt.RequestId, openedMessageId, ct);
            _logger.LogInformation("Progress display opened for run {RequestId} in chat {ChatId} (message {MessageId})",
                evt.RequestId, chatId, openedMessageId);
        }
        else
        {
            _logger.LogWarning("Could not open a status message for chat {ChatId} — progress will not be shown for this run",
                chatId);
        }
    }

    private static (ITelegramBindingStore Bindings, ITelegramRuntimeConfig Runtime, ITelegramClient Client) Resolve(IServiceScope scope)
        => (scope.ServiceProvider.GetRequiredService<ITelegramBindingStore>(),
            scope.ServiceProvider.GetRequiredService<ITelegramRuntimeConfig>(),
            scope.ServiceProvider.GetRequiredService<ITelegramClient>());
}
