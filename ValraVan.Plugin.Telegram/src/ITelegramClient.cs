namespace ValraVan.Plugin.Telegram;

/// <summary>Thin wrapper over Telegram Bot API for the operations the plugin needs.</summary>
public interface ITelegramClient
{
    /// <summary>
    /// This variant and SetWebhookAsync use the options-backed token, while the WithToken variants
    /// take a per-user token.
    /// </summary>
    Task<bool> SendMessageAsync(long chatId, string text, CancellationToken ct = default);

    /// <summary>Register or update the bot's webhook.</summary>
    Task<bool> SetWebhookAsync(string url, string secretToken, CancellationToken ct = default);

    /// <summary>True when the resolved bot token is non-empty. Used by Configure flows to short-circuit before any outbound call.</summary>
    bool IsConfigured { get; }

    // ------------------------------------------------------------------------------------
    // Per-call credential variants — the bot token is passed in per call rather than
    // resolved from the options-backed configuration used by the variants above.
    // ------------------------------------------------------------------------------------

    /// <summary>Delete any current webhook registration, so polling can resume on the next GetUpdates call.</summary>
    Task<bool> DeleteWebhookAsync(string botToken, CancellationToken ct = default);

    /// <summary>Long-poll for updates (Bot API getUpdates). The call blocks until at least one
    /// update arrives or <paramref name="timeoutSeconds"/> elapses. Pass the greatest
    /// update_id seen plus one as <paramref name="offset"/> to confirm everything processed.
    /// Used by the polling transport — needs no public URL.</summary>
    Task<IReadOnlyList<System.Text.Json.JsonElement>> GetUpdatesAsync(
        string botToken, long? offset, int timeoutSeconds, CancellationToken ct = default);

    /// <summary>
    /// This overload sends <see cref="TelegramParseModes.MarkdownV2"/>, so the text must already be
    /// escaped (<see cref="TelegramMarkdown.EscapeV2"/>).
    /// </summary>
    Task<bool> SendMessageWithTokenAsync(string botToken, long chatId, string text, CancellationToken ct = default);

    /// <summary>Plain-text send with an explicit Bot API <c>parse_mode</c>. Pass
    /// <see cref="TelegramParseModes.MarkdownV2"/> for inline links — without that mode the
    /// Telegram client renders <c>[label](url)</c> as literal characters and the link is dead.
    /// Pass <c>null</c> to send plain text.</summary>
    Task<bool> SendMessageWithTokenAsync(
        string botToken,
        long chatId,
        string text,
        string? parseMode,
        CancellationToken ct = default);

    /// <summary>Send that returns the sent message's <c>message_id</c>, for callers that save the id.</summary>
    Task<long?> SendMessageReturningIdAsync(
        string botToken, long chatId, string text, string? parseMode = null, CancellationToken ct = default);

    /// <summary><see cref="SendMessageReturningIdAsync"/> with a pick-list keyboard attached —
    /// the focus_pick picker.</summary>
    Task<long?> SendMessageWithKeyboardReturningIdAsync(
        string botToken, long chatId, string text, InlineKeyboard keyboard, string? parseMode,
        CancellationToken ct = default);

    /// <summary>In-place message edit (Bot API editMessageText) — the picker disables its
    /// keyboard once a pick lands.</summary>
    Task<bool> EditMessageTextAsync(
        string botToken, long chatId, long messageId, string text, string? parseMode,
        CancellationToken ct = default);

    /// <summary>Send a message with an inline keyboard. <paramref name="keyboard"/> is a list of
    /// rows; each row a list of <see cref="InlineKeyboardButton"/>, encoded to the
    /// Bot API's <c>reply_markup</c> shape.</summary>
    Task<bool> SendMessageWithKeyboardAsync(
        string botToken,
        long chatId,
        string text,
        InlineKeyboard keyboard,
        CancellationToken ct = default);

    /// <summary>Plain-text send with a keyboard and an explicit <c>parse_mode</c>.</summary>
    Task<bool> SendMessageWithKeyboardAsync(
        string botToken,
        long chatId,
        string text,
        InlineKeyboard keyboard,
        string? parseMode,
        CancellationToken ct = default);

    /// <summary>Ensure the bot's webhook is currently registered at the given URL. The per-call
    /// counterpart to <see cref="SetWebhookAsync"/>. Idempotent on Telegram's end: <c>setWebhook</c>
    /// with an identical URL + secret is a no-op.</summary>
    Task<bool> SetWebhookWithTokenAsync(string botToken, string url, string secretToken, CancellationToken ct = default);

    /// <summary>Fetch a Telegram-hosted file's bytes via Bot API <c>getFile</c> + the
    /// <c>/file/bot&lt;token&gt;/&lt;file_path&gt;</c> download URL. Returns null when the file
    /// cannot be fetched.</summary>
    Task<byte[]?> GetFileBytesAsync(string botToken, string fileId, CancellationToken ct = default);
}
