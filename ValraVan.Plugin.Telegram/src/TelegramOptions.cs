using ValraVan.Redaction.Abstractions;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.Telegram;

/// <summary>Inbound transport: provider pushes to our webhook, api long-polls Bot API.</summary>
public enum TelegramTransport
{
    Disabled,
    /// <summary>api polls <c>getUpdates</c> outbound.</summary>
    Polling,
    /// <summary>Provider POSTs to our webhook endpoint.</summary>
    Webhook
}

public sealed class TelegramOptions
{
    public bool Enabled { get; set; }
    public TelegramTransport Transport { get; set; } = TelegramTransport.Disabled;
    public string BotToken { get; set; } = "";
    public string DefaultAgentId { get; set; } = "";
    public string BotUsername { get; set; } = "";
    public string WebhookUrl { get; set; } = "";
    public string WebhookSecret { get; set; } = "";
    /// <summary>Bot API base URL; every call goes to <c>{ApiBaseUrl}/bot{token}/{method}</c>.</summary>
    public string ApiBaseUrl { get; set; } = "https://api.telegram.org";
}

/// <summary>
/// Per-user plugin-account credentials for the Telegram bot. Carries the user's own bot token
/// (<c>@BotFather</c>), so each user supplies their own Telegram bot.
/// </summary>
public sealed class TelegramCredentials : IPluginCredentials
{
    [MustRedact("api-key")] public string BotToken { get; set; } = string.Empty;

    /// <summary>
    /// A token of only whitespace counts as missing.
    /// </summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(BotToken);
    /// <summary>
    /// Shows only the last four characters, so a 10-character token becomes "****" plus its final
    /// 4. Tokens shorter than 4 are fully hidden so none of them leaks.
    /// </summary>
    public object GetMaskedView() => new
    {
        BotToken = string.IsNullOrEmpty(BotToken) ? "(not set)"
            : BotToken.Length < 4 ? "****" : "****" + BotToken[^4..]
    };
}
