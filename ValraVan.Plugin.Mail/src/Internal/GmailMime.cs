using MimeKit;
using MimeKit.Utils;

namespace ValraVan.Plugin.Mail.Internal;

/// <summary>
/// Builds the RFC 5322 messages Gmail's send and drafts endpoints take in their <c>raw</c> field.
/// </summary>
public static class GmailMime
{
    /// <summary>
    /// A plain-text message to <paramref name="to"/> (one address or a comma-separated list, with or
    /// without display names). No From is written: Gmail fills in the signed-in account.
    /// When <paramref name="inReplyTo"/> is given the message threads under it: In-Reply-To names it and
    /// References carries the original's references followed by it.
    /// </summary>
    public static byte[] Build(string to, string subject, string body, string? inReplyTo = null, string? references = null)
    {
        var message = new MimeMessage();
        message.Headers.Remove(HeaderId.From);
        message.To.AddRange(InternetAddressList.Parse(to));
        message.Subject = subject;

        var original = MimeUtils.EnumerateReferences(inReplyTo ?? string.Empty).FirstOrDefault();
        if (original is not null)
        {
            message.InReplyTo = original;
            foreach (var id in MimeUtils.EnumerateReferences(references ?? string.Empty))
                message.References.Add(id);
            if (!message.References.Contains(original))
                message.References.Add(original);
        }

        message.Body = new TextPart(MimeKit.Text.TextFormat.Plain) { Text = body };
        // Non-ASCII subjects and bodies are encoded, so the message survives any transport.
        message.Prepare(EncodingConstraint.SevenBit);

        using var stream = new MemoryStream();
        message.WriteTo(stream);
        return stream.ToArray();
    }

    /// <summary>RFC 4648 base64url without padding, as Gmail expects for <c>raw</c>.</summary>
    public static string ToBase64Url(byte[] raw)
        => Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The subject of a reply: the original's, prefixed once with "Re:".</summary>
    public static string ReplySubject(string? subject)
    {
        var original = subject?.Trim() ?? string.Empty;
        if (original.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)) return original;
        return original.Length == 0 ? "Re:" : "Re: " + original;
    }
}
