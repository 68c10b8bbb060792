namespace ValraVan.Plugin.Telegram;

/// <summary>
/// DB-resolved Telegram runtime options.
/// Resolved per request, so the transport can use the current connector settings instead of
/// the options registered at startup.
/// </summary>
/// <param name="BotToken">Bot token. Empty when unconfigured.</param>
/// <param name="BotUsername">Bot username the operator typed (no @ prefix).</param>
/// <param name="WebhookSecret">X-Telegram-Bot-Api-Secret-Token expected on inbound webhook.</param>
/// <param name="WebhookUrl">Saved webhook URL; empty when not configured.</param>
/// <param name="ResolveStatus">DB lookup outcome.</param>
public sealed record TelegramRuntimeOptions(
    string BotToken,
    string BotUsername,
    string WebhookSecret,
    string WebhookUrl,
    TelegramResolveStatus ResolveStatus = TelegramResolveStatus.Ok)
{
    /// <summary>Connector is configured only when DB returned a Token.</summary>
    public bool IsConfigured => !string.IsNullOrEmpty(BotToken);
}
