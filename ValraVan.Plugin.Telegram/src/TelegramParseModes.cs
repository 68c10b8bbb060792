namespace ValraVan.Plugin.Telegram;

/// <summary>Bot API <c>parse_mode</c> values.</summary>
public static class TelegramParseModes
{
    public const string MarkdownV2 = "MarkdownV2";
}
