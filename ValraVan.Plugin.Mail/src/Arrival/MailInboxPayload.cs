using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Mail.Arrival;

/// <summary>
/// The payload a mail plugin writes for one arrived message: its addressing, a preview and the full
/// plain-text body, read from Microsoft Graph or Gmail.
/// </summary>
public sealed record MailInboxPayload
{
    /// <summary>The provider's stable message id.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    /// <summary>The subject line.</summary>
    [JsonPropertyName("subject")]
    public string Subject { get; init; } = string.Empty;

    /// <summary>The sender's address.</summary>
    [JsonPropertyName("from")]
    public string From { get; init; } = string.Empty;

    /// <summary>The sender's display name, when the message carries one.</summary>
    [JsonPropertyName("fromName")]
    public string? FromName { get; init; }

    /// <summary>The addressees the message was sent to.</summary>
    [JsonPropertyName("to")]
    public IReadOnlyList<string> To { get; init; } = Array.Empty<string>();

    /// <summary>The carbon-copied addressees.</summary>
    [JsonPropertyName("cc")]
    public IReadOnlyList<string> Cc { get; init; } = Array.Empty<string>();

    /// <summary>When the message was received, ISO-8601.</summary>
    [JsonPropertyName("receivedAt")]
    public string? ReceivedAt { get; init; }

    /// <summary>Which mailbox the message was read from.</summary>
    [JsonPropertyName("mailbox")]
    public string Mailbox { get; init; } = string.Empty;

    /// <summary>The preview the provider already computed.</summary>
    [JsonPropertyName("preview")]
    public string? Preview { get; init; }

    /// <summary>
    /// The <strong>full</strong> message body, plain text.
    /// </summary>
    [JsonPropertyName("body")]
    public string? Body { get; init; }

    /// <summary>A link back to the message in the provider's own client, when it has one.</summary>
    [JsonPropertyName("webLink")]
    public string? WebLink { get; init; }

    /// <summary>The conversation / thread the message belongs to, when the provider threads.</summary>
    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; init; }

    /// <summary>
    /// Whether the message is addressed to this mailbox — directly, not only by carbon copy. A message
    /// with no <c>To</c> addressees counts as addressed to it.
    /// </summary>
    [JsonPropertyName("addressedToMe")]
    public bool AddressedToMe { get; init; }

    /// <summary>
    /// The provider's version token for this message — the Microsoft Graph <c>@odata.etag</c> — for
    /// remote change detection. Absent for Gmail, whose messages carry no per-resource etag.
    /// </summary>
    [JsonPropertyName("remoteVersion")]
    public string? RemoteVersion { get; init; }

    /// <summary>The JSON of this payload.</summary>
    /// <remarks>Compact, with no whitespace, properties in declaration order.</remarks>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Builds the payload from a Microsoft Graph message (<c>/me/messages</c> list entry).</summary>
    /// <param name="message">One element of a Graph message list.</param>
    /// <param name="mailbox">The mailbox the message was read from.</param>
    public static MailInboxPayload FromGraph(JsonElement message, string mailbox)
    {
        // Text returns the empty string when a property is absent or not a string. These optional
        // values are turned back into null below, so the JSON shows null for them while Id and
        // Subject stay empty strings.
        var received = Text(message, "receivedDateTime");
        var preview = Text(message, "bodyPreview");
        var link = Text(message, "webLink");
        var conversation = Text(message, "conversationId");
        var remoteVersion = Text(message, "@odata.etag");

        return new MailInboxPayload
        {
            Id = Text(message, "id"),
            Subject = Text(message, "subject"),
            From = Address(message, "from"),
            FromName = Name(message, "from"),
            To = Addresses(message, "toRecipients"),
            Cc = Addresses(message, "ccRecipients"),
            ReceivedAt = received.Length > 0 ? received : null,
            Mailbox = mailbox,
            Preview = preview.Length > 0 ? preview : null,
            Body = GraphBody(message),
            WebLink = link.Length > 0 ? link : null,
            ConversationId = conversation.Length > 0 ? conversation : null,
            AddressedToMe = IsAddressedTo(Addresses(message, "toRecipients"), mailbox),
            RemoteVersion = remoteVersion.Length > 0 ? remoteVersion : null,
        };
    }

    /// <summary>
    /// Builds the payload from a Gmail message resource (<c>users.messages.get</c>, full format). Gmail
    /// has no Graph-style recipient arrays: the addressees sit in the <c>To</c> / <c>Cc</c> headers.
    /// </summary>
    public static MailInboxPayload FromGmail(JsonElement message, string id, string mailbox)
    {
        // The id comes from the caller rather than the resource. WebLink is always set from it,
        // and RemoteVersion is never set, so it stays null.
        return new MailInboxPayload
        {
            Id = id,
            Subject = GmailHeader(message, "Subject"),
            From = StripDisplayName(GmailHeader(message, "From")),
            FromName = DisplayNameOf(GmailHeader(message, "From")),
            To = SplitAddresses(GmailHeader(message, "To")),
            Cc = SplitAddresses(GmailHeader(message, "Cc")),
            ReceivedAt = GmailReceivedAt(message),
            Mailbox = mailbox,
            Preview = message.TryGetProperty("snippet", out var snippet) ? snippet.GetString() : null,
            Body = GmailBody(message),
            WebLink = $"https://mail.google.com/mail/u/0/#inbox/{id}",
            ConversationId = message.TryGetProperty("threadId", out var threadId) ? threadId.GetString() : null,
            AddressedToMe = IsAddressedTo(SplitAddresses(GmailHeader(message, "To")), mailbox),
        };
    }

    /// <summary>Whether a message is addressed to the mailbox being read. A message with no addressees counts.</summary>
    private static bool IsAddressedTo(IReadOnlyList<string> to, string mailbox)
        => to.Count == 0 || to.Any(a => string.Equals(a, mailbox, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The body of a Graph message. HTML bodies are reduced to their text.
    /// </summary>
    internal static string GraphBody(JsonElement message)
    {
        // A Graph message without a body yields the empty string, not null.
        if (!message.TryGetProperty("body", out var body)) return string.Empty;

        var content = body.TryGetProperty("content", out var prop) ? prop.GetString() ?? string.Empty : string.Empty;
        // Only a contentType equal to "html", in any case, is stripped. An absent or other type is
        // returned as it stands.
        var isHtml = string.Equals(
            body.TryGetProperty("contentType", out var type) ? type.GetString() : null,
            "html",
            StringComparison.OrdinalIgnoreCase);

        return isHtml ? StripHtml(content) : content;
    }

    private static string Address(JsonElement message, string property)
    {
        if (!message.TryGetProperty(property, out var from)) return string.Empty;
        return !from.TryGetProperty("emailAddress", out var email) ? string.Empty : Text(email, "address");
    }

    private static string? Name(JsonElement message, string property)
    {
        if (!message.TryGetProperty(property, out var from)) return null;
        if (!from.TryGetProperty("emailAddress", out var email)) return null;

        var name = Text(email, "name");
        return name.Length > 0 ? name : null;
    }

    private static IReadOnlyList<string> Addresses(JsonElement message, string property)
    {
        // A missing or non-array recipients property gives an empty list. Recipients without
        // emailAddress, or with an empty address, are skipped.
        if (!message.TryGetProperty(property, out var recipients)
            || recipients.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();

        var addresses = new List<string>();
        foreach (var recipient in recipients.EnumerateArray())
        {
            if (!recipient.TryGetProperty("emailAddress", out var email)) continue;

            var address = Text(email, "address");
            if (address.Length > 0) addresses.Add(address);
        }

        return addresses;
    }

    // ---- RFC 5322 header work --------------------------------------------------------------

    private static string GmailHeader(JsonElement message, string name)
    {
        if (!message.TryGetProperty("payload", out var payload)) return string.Empty;
        if (!payload.TryGetProperty("headers", out var headers)) return string.Empty;

        // Only the first header with the name counts, and names are compared ignoring case, as RFC
        // 5322 header names are case-insensitive.
        foreach (var header in headers.EnumerateArray())
        {
            if (!header.TryGetProperty("name", out var n)) continue;
            if (!string.Equals(n.GetString(), name, StringComparison.OrdinalIgnoreCase)) continue;

            return header.TryGetProperty("value", out var value) ? value.GetString() ?? string.Empty : string.Empty;
        }

        return string.Empty;
    }

    private static string? GmailReceivedAt(JsonElement message)
    {
        if (!message.TryGetProperty("internalDate", out var ms)) return null;
        // A value that does not parse as a whole number of milliseconds leaves ReceivedAt null.
        if (!long.TryParse(ms.GetString(), out var epoch)) return null;

        // FromUnixTimeMilliseconds gives UTC, and "O" is the round-trip format. So "0" becomes
        // "1970-01-01T00:00:00.0000000+00:00".
        return DateTimeOffset.FromUnixTimeMilliseconds(epoch).ToString("O");
    }

    /// <summary>
    /// The body of a Gmail message, walking its MIME tree. Plain text is preferred; an HTML part is
    /// reduced to its text. A message whose only part is an attachment has no body — which is not an
    /// error, so it yields the empty string.
    /// </summary>
    private static string GmailBody(JsonElement message)
    {
        if (!message.TryGetProperty("payload", out var payload)) return string.Empty;

        var plain = FindPart(payload, "text/plain");
        // HTML is only looked for when no text/plain part with content exists anywhere in the
        // tree.
        if (plain.Length > 0) return plain;

        var html = FindPart(payload, "text/html");
        return html.Length > 0 ? StripHtml(html) : string.Empty;
    }

    private static string FindPart(JsonElement part, string mimeType)
    {
        var type = part.TryGetProperty("mimeType", out var t) ? t.GetString() : null;
        if (string.Equals(type, mimeType, StringComparison.OrdinalIgnoreCase))
        {
            if (part.TryGetProperty("body", out var body)
                && body.TryGetProperty("data", out var data))
            {
                var encoded = data.GetString();
                // A matching part that decodes to the empty string is returned as empty, and its
                // own children are not searched.
                if (!string.IsNullOrEmpty(encoded)) return DecodeBase64Url(encoded);
            }
        }

        // The search is depth-first in document order, and the first non-empty match wins. A part
        // whose type did not match, or that carried no data, falls through to its children.
        if (part.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in parts.EnumerateArray())
            {
                var found = FindPart(child, mimeType);
                if (found.Length > 0) return found;
            }
        }

        return string.Empty;
    }

    /// <summary>Decodes RFC 4648 base64url — Gmail's body encoding.</summary>
    private static string DecodeBase64Url(string value)
    {
        // Convert.FromBase64String only accepts the standard alphabet, so the URL-safe '-' and '_'
        // are mapped back to '+' and '/' first.
        var standard = value.Replace('-', '+').Replace('_', '/');
        // Base64 needs a length that is a multiple of four, and base64url usually omits the '='
        // padding. For example, length 10 gives 10 % 4 = 2, so two '=' are added to reach 12.
        // Length 8 gives (4 - 0) % 4 = 0, so nothing is added.
        var padded = standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(padded));
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>The address of a header value, without its display name (<c>Name &lt;address&gt;</c>).</summary>
    private static string StripDisplayName(string value)
    {
        var open = value.LastIndexOf('<');
        var close = value.LastIndexOf('>');
        if (open < 0 || close <= open) return value.Trim();

        return value[(open + 1)..close].Trim();
    }

    /// <summary>The display name of a header value, when it has one.</summary>
    private static string? DisplayNameOf(string value)
    {
        var open = value.LastIndexOf('<');
        if (open <= 0) return null;

        var name = value[..open].Trim().Trim('"').Trim();
        return name.Length > 0 ? name : null;
    }

    /// <summary>The addresses of a comma-separated address header.</summary>
    private static IReadOnlyList<string> SplitAddresses(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Array.Empty<string>();

        // Entries that are empty after trimming, or whose address part is empty, are dropped.
        return
        [
            .. SplitOutsideQuotes(value)
                .Select(StripDisplayName)
                .Where(a => a.Length > 0),
        ];
    }

    /// <summary>Splits a header value on commas that are not inside a quoted string, trimming and dropping empty entries.</summary>
    private static IEnumerable<string> SplitOutsideQuotes(string value)
    {
        var parts = new List<string>();
        var start = 0;
        var inQuotes = false;
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && inQuotes) i++;
            else if (value[i] == '"') inQuotes = !inQuotes;
            else if (value[i] == ',' && !inQuotes)
            {
                parts.Add(value[start..i].Trim());
                start = i + 1;
            }
        }

        parts.Add(value[start..].Trim());
        return parts.Where(p => p.Length > 0);
    }

    /// <summary>A string property of a JSON object, or the empty string when it is absent or not a string.</summary>
    private static string Text(JsonElement element, string property)
    {
        // Numbers, null and objects all read as the empty string.
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
            return string.Empty;

        return value.GetString() ?? string.Empty;
    }

    /// <summary>Reduces an HTML body to its text and decodes its entities.</summary>
    /// <remarks>
    /// Deliberately small; it is not a sanitiser.
    /// </remarks>
    private static string StripHtml(string html)
    {
        // A comment or a quoted attribute holding '>' under-strips.
        var sb = new StringBuilder(html.Length);
        var inTag = false;
        foreach (var c in html)
        {
            if (c == '<') inTag = true;
            else if (c == '>') inTag = false;
            else if (!inTag) sb.Append(c);
        }

        // Entities are decoded only after tags are removed. Otherwise "&lt;b&gt;" in the text
        // would turn into markup and be stripped as a tag.
        return System.Net.WebUtility.HtmlDecode(sb.ToString()).Trim();
    }
}
