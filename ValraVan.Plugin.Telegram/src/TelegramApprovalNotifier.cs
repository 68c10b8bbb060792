/*
 * Sends an approval request to a Telegram chat. It resolves the requester's binding and bot token,
 * then builds a MarkdownV2 message from the escaped prompt, action and expiry. Approve and Deny
 * buttons are attached, and their callback data carries the request id. It returns false when no
 * recipient resolves or the send fails.
 */
using ValraVan.Application.Abstractions.Approval;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Delivers an approval request to the requester's bound chat with Approve / Deny buttons. The
/// taps come back as <c>approve:&lt;requestId&gt;</c> / <c>deny:&lt;requestId&gt;</c> callbacks,
/// decided by the webhook handler.
/// </summary>
public sealed class TelegramApprovalNotifier : IApprovalNotifier
{
    private readonly ITelegramBindingStore _bindings;
    private readonly ITelegramRuntimeConfig _runtime;
    private readonly ITelegramClient _client;
    private readonly ILogger<TelegramApprovalNotifier> _logger;

    public TelegramApprovalNotifier(ITelegramBindingStore bindings, ITelegramRuntimeConfig runtime,
        ITelegramClient client, ILogger<TelegramApprovalNotifier> logger)
    {
        _bindings = bindings;
        _runtime = runtime;
        _client = client;
        _logger = logger;
    }

    public string ChannelKey => "telegram";

    public async Task<bool> DeliverAsync(ApprovalRequest request, CancellationToken ct = default)
    {
        // Null when the user or tenant is empty, no binding exists, or no bot token is configured
        // for the user.
        var to = await TelegramRecipient.ResolveAsync(_bindings, _runtime, request.UserId, request.TenantId, ct);
        if (to is null) return false;

        // Only the request's own text is escaped; the literal * and _ are the bold and italic
        // markers. The "u" format writes yyyy-MM-dd HH:mm:ssZ, whose dashes and other reserved
        // characters need escaping.
        var text = "🔐 *Approval requested*\n\n" + TelegramMarkdown.EscapeV2(request.Prompt) +
                   "\n\nAction: _" + TelegramMarkdown.EscapeV2(request.Action) + "_" +
                   "\nExpires: " + TelegramMarkdown.EscapeV2(request.ExpiresAt.ToString("u"));
        var keyboard = InlineKeyboard.Row(
            new InlineKeyboardButton("✅ Approve", "approve:" + request.RequestId),
            new InlineKeyboardButton("❌ Deny", "deny:" + request.RequestId));

        // A chat id on the request overrides the bound chat, but the binding must still exist.
        var sent = await _client.SendMessageWithKeyboardAsync(
            to.BotToken, request.ChatId ?? to.Binding.ChatId, text, keyboard, TelegramParseModes.MarkdownV2, ct);
        if (sent)
            _logger.LogInformation("Approval {RequestId} delivered by Telegram to {UserId}", request.RequestId, request.UserId);
        return sent;
    }
}
