using System.Globalization;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// The addresses a Telegram chat goes by: the focus channel a chat's pin is filed under, and the
/// <c>tg:chat:&lt;chatId&gt;</c> reply address stamped on a dispatched prompt so its progress and
/// completion find the chat again.
/// </summary>
public static class TelegramChannel
{
    private const string ChannelPrefix = "telegram:";

    /// <summary>The focus channel of one chat, so each chat keeps its own pin.</summary>
    public static string For(long chatId) => ChannelPrefix + chatId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The reply address of a chat: <c>tg:chat:&lt;chatId&gt;</c>.</summary>
    public static string ReplyAddress(long chatId)
        => TelegramResponseRelay.FocusKeyPrefix + chatId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether <paramref name="address"/> uses the Telegram reply scheme.</summary>
    public static bool IsReplyAddress(string? address)
        => address is not null && address.StartsWith(TelegramResponseRelay.FocusKeyPrefix, StringComparison.Ordinal);

    /// <summary>The chat id of a Telegram reply address; false for any other or malformed address.</summary>
    public static bool TryParseReplyAddress(string? address, out long chatId)
    {
        chatId = 0;
        return IsReplyAddress(address)
               && long.TryParse(address.AsSpan(TelegramResponseRelay.FocusKeyPrefix.Length),
                   NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out chatId);
    }
}
