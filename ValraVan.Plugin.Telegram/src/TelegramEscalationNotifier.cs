/*
 * Sends plain-text escalation notices to users' bound Telegram chats. One notice tells a user an
 * item was escalated to them, and another tells the escalator when it closes. Both go through
 * SendAsync, which resolves the chat and bot token. It returns false if no recipient resolves or
 * the send fails.
 */
using ValraVan.Application.Abstractions.Inbox.Escalation;

namespace ValraVan.Plugin.Telegram;

/// <summary>Tells a user's bound chat that an item was escalated to them, and the escalator when it closes.</summary>
public sealed class TelegramEscalationNotifier : IEscalationNotifier
{
    private readonly ITelegramBindingStore _bindings;
    private readonly ITelegramRuntimeConfig _runtime;
    private readonly ITelegramClient _client;

    public TelegramEscalationNotifier(ITelegramBindingStore bindings, ITelegramRuntimeConfig runtime, ITelegramClient client)
    {
        _bindings = bindings;
        _runtime = runtime;
        _client = client;
    }

    public string ChannelKey => "telegram";

    /// <summary>
    /// Without a note, the message names the escalator and the level. With a note, it shows the
    /// escalator's note instead of the level.
    /// </summary>
    public Task<bool> NotifyEscalatedAsync(string tenantId, string userId, EscalationNotice notice, CancellationToken ct = default)
        => SendAsync(tenantId, userId,
            $"🚨 Escalated to you: {notice.Title}\n" +
            (string.IsNullOrWhiteSpace(notice.Note)
                ? $"Escalated by {notice.EscalatedBy} (level {notice.Level})"
                : $"{notice.EscalatedBy}: {notice.Note}"),
            ct);

    /// <summary>
    /// Action is used both as given and lower-cased; for example, "Resolved" also reads as "was
    /// resolved by".
    /// </summary>
    public Task<bool> NotifyEscalationClosedAsync(string tenantId, string escalatorUserId, EscalationClosedNotice notice, CancellationToken ct = default)
        => SendAsync(tenantId, escalatorUserId,
            $"{notice.Action}: {notice.Title}\nYour escalation was {notice.Action.ToLowerInvariant()} by {notice.By}",
            ct);

    /// <summary>
    /// Plain text (null parse mode), so titles and notes need no Markdown escaping. The &amp;&amp;
    /// skips the send when no recipient resolves.
    /// </summary>
    private async Task<bool> SendAsync(string tenantId, string userId, string text, CancellationToken ct)
    {
        var to = await TelegramRecipient.ResolveAsync(_bindings, _runtime, userId, tenantId, ct);
        return to is not null
               && await _client.SendMessageWithTokenAsync(to.BotToken, to.Binding.ChatId, text, parseMode: null, ct);
    }
}
