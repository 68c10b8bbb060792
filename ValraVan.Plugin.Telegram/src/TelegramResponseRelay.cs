using Dispatch.IO;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Sends the agent's completed reply back to the Telegram chat that asked,
/// completing the conversation loop opened by <see cref="TelegramInboxPoller"/>.
///
/// The gateway publishes a <see cref="PromptCompleted"/> for every accepted
/// prompt — the full text under <c>Text</c>, which is what
/// <see cref="TelegramChannel"/> put on <see cref="PromptRequested.Body"/> — and stamps
/// <c>ReplyTo</c> with the address the prompt came in on. This relay is scoped to
/// events addressed to a Telegram chat, recovers the chat id, and replies there.
/// Runs replying anywhere else belong to the relay whose scheme matches it.
///
/// The address used is the published <c>ReplyTo</c>, falling back to
/// <c>FocusKey</c> for completions that predate the outcome carrying it — both
/// hold the same <c>tg:chat:&lt;chatId&gt;</c> for a Telegram prompt.
/// <see cref="FocusKeyPrefix"/> records the scheme it matches against.
/// </summary>
public sealed class TelegramResponseRelay : BackgroundService
{
    /// <summary>
    /// Focus-key scheme Telegram's published gateway prompts use:
    /// <c>tg:chat:&lt;chatId&gt;</c>.
    /// </summary>
    public const string FocusKeyPrefix = "tg:chat:";

    // Telegram's per-message limit is 4096 characters; stay clear.
    private const int TelegramMaxMessageLength = 4000;

    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TelegramResponseRelay> _logger;

    public TelegramResponseRelay(
        IEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        ILogger<TelegramResponseRelay> logger)
    {
        _eventBus = eventBus;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the broker connection come up before subscribing.
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        _logger.LogInformation("TelegramResponseRelay starting (Dispatch.IO RabbitMQ)");

        var subscription = await _eventBus.SubscribeAsync<PromptCompleted>(
            HandleAsync,
            new SubscriptionOptions { QueueName = "telegram-response-relay" },
            stoppingToken);

        _logger.LogInformation("Subscribed to PromptCompleted (id: {SubId})", subscription.SubscriptionId);

        try
        {
            try { await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken); }
            catch (OperationCanceledException) { }
        }
        finally
        {
            await subscription.UnsubscribeAsync(CancellationToken.None);
            _logger.LogInformation("TelegramResponseRelay stopped");
        }
    }

    private async Task HandleAsync(PromptCompleted evt, CancellationToken ct)
    {
        _logger.LogInformation("Relay received PromptCompleted for focus {FocusKey} (status {Status})", evt.FocusKey, evt.Status);
        // An empty ReplyTo falls back to FocusKey; both hold the same tg:chat address for a
        // Telegram prompt.
        var address = string.IsNullOrEmpty(evt.ReplyTo) ? evt.FocusKey : evt.ReplyTo;
        // Non-Telegram addresses are ignored without a log, since every completion reaches this
        // queue; only a malformed Telegram address is warned about.
        if (!TelegramChannel.IsReplyAddress(address)) return;

        if (!TelegramChannel.TryParseReplyAddress(address, out var chatId))
        {
            _logger.LogWarning("TelegramResponseRelay got invalid reply address {Address}", address);
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var bindings = scope.ServiceProvider.GetRequiredService<ITelegramBindingStore>();
        var runtime = scope.ServiceProvider.GetRequiredService<ITelegramRuntimeConfig>();
        var client = scope.ServiceProvider.GetRequiredService<ITelegramClient>();

        var binding = await bindings.GetByChatAsync(chatId, ct);

        if (binding is null)
        {
            _logger.LogWarning("TelegramResponseRelay: no user bound to chat {ChatId} for response from agent {AgentId}",
                chatId, evt.AgentId);
            return;
        }

        var cfg = await runtime.GetForUserAsync(binding.UserId, binding.TenantId, ct: ct);

        if (!cfg.IsConfigured)
        {
            _logger.LogWarning("TelegramResponseRelay: bot not configured for user {UserId}; can't reply to chat {ChatId}",
                binding.UserId, chatId);
            return;
        }

        // The run has ended, so its progress message must stop claiming the agent
        // is still running. Done before the reply: these are two messages in the
        // chat, but the status must not read as "working" once the answer below it
        // has arrived. Runs that never opened a message leave no Redis entry and
        // cost nothing here.
        await RetireProgressAsync(scope, evt, cfg.BotToken, chatId, ct);

        var body = ComposeBody(evt);
        // An empty body means a successful run with no text; the progress line was still retired
        // above, and nothing more is sent.
        if (string.IsNullOrEmpty(body)) return;

        // Agent output is free-form and full of MarkdownV2's reserved characters,
        // so every chunk is escaped before it is sent.
        foreach (var chunk in Chunk(body, TelegramMaxMessageLength))
        {
            // Chunks are sent in order and awaited one by one so the chat shows them in sequence;
            // a failure stops the remaining chunks.
            await client.SendMessageWithTokenAsync(
                cfg.BotToken,
                chatId,
                TelegramMarkdown.EscapeV2(chunk),
                ct);
        }
    }

    /// <summary>
    /// Edits the run's progress message from the working glyph to a done or failed
    /// glyph carrying the tool count, then drops the run's Redis keys.
    ///
    /// The glyph is the whole signal: every earlier line ends with an ellipsis, so
    /// the glyph is the only place a reader sees that the run has stopped.
    ///
    /// The id is looked up in Redis, not in this replica's memory, because progress
    /// can run on another replica entirely. When the id is missing, the run showed
    /// no progress, so a missing id is not an error and there is nothing to edit.
    /// </summary>
    private async Task RetireProgressAsync(IServiceScope scope, PromptCompleted evt, string botToken, long chatId, CancellationToken ct)
    {
        // Without a request id there are no keys to look up or clear.
        if (string.IsNullOrEmpty(evt.RequestId)) return;

        try
        {
            var status = scope.ServiceProvider.GetRequiredService<ITelegramRunStatus>();
            var messageId = await status.GetMessageIdAsync(evt.RequestId, ct);

            if (messageId is { } id)
            {
                var toolCount = await status.GetToolCountAsync(evt.RequestId, ct);
                // Only "success" or "completed" (any case) count as succeeded; every other status,
                // including null, renders as failed.
                var succeeded = string.Equals(evt.Status, "success", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(evt.Status, "completed", StringComparison.OrdinalIgnoreCase);

                var line = TelegramProgressLine.Finished(succeeded, toolCount);

                var client = scope.ServiceProvider.GetRequiredService<ITelegramClient>();
                await client.EditMessageTextAsync(botToken, chatId, id, line, parseMode: null, ct);
            }

            // Cleared even when no message id was found, so counter and gate keys from events that
            // never rendered do not linger until the TTL.
            await status.ClearAsync(evt.RequestId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Could not retire the progress display for run {RequestId} in chat {ChatId}",
                evt.RequestId, chatId);
        }
    }

    private static string ComposeBody(PromptCompleted evt)
    {
        if (!string.IsNullOrEmpty(evt.Text)) return evt.Text;
        if (!string.IsNullOrEmpty(evt.Error)) return "Error: " + evt.Error;
        // A success with neither text nor error yields an empty body, which the caller treats as
        // nothing to send.
        return string.Equals(evt.Status, "success", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : "(no response, status: " + evt.Status + ")";
    }

    private static IEnumerable<string> Chunk(string s, int max)
    {
        // A null body never reaches here; ComposeBody returns non-null strings only.
        if (s.Length <= max) { yield return s; yield break; }
        var pos = 0;
        while (pos < s.Length)
        {
            var len = Math.Min(max, s.Length - pos);
            if (pos + len < s.Length)
            {
                // Searches backwards from the last character of the window for a newline to split
                // on. Example: max 4000, pos 0, newline at 3100 → len 3101, so the newline ends
                // the chunk.
                var nl = s.LastIndexOf('\n', pos + len - 1, len);
                // A newline in the first half of the window is ignored, so chunks never shrink
                // below about max/2; otherwise the split is a hard cut at max characters.
                if (nl > pos + max / 2) len = nl - pos + 1;
            }
            yield return s.Substring(pos, len);
            pos += len;
        }
    }
}
