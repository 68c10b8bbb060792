using System.Text;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Single source of truth for Telegram MarkdownV2 escaping. The reserved set per
/// Bot API documentation is <c>_ * [ ] ( ) ~ \` &gt; # + - = | { } . !</c> (plus the backslash itself); this class
/// backslash-escapes any of those characters in user- or server-controlled text so a structured
/// inbox payload (or a chatbridge progress chunk) can't break the parser or inject formatting.
/// </summary>
public static class TelegramMarkdown
{
    /// <summary>
    /// The trailing backslash is part of the set, so existing backslashes are doubled.
    /// </summary>
    private const string ReservedV2 = @"_*[]()~`>#+-=|{}.!\";

    /// <summary>
    /// Escape the reserved MarkdownV2 characters. Apply this to title and summary text before splicing
    /// into a formatted Telegram message.
    /// </summary>
    public static string EscapeV2(string? s)
    {
        // Null becomes empty string, and empty input is returned as is.
        if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
        var sb = new StringBuilder(s.Length + 32);
        foreach (var c in s)
        {
            if (ReservedV2.Contains(c)) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
