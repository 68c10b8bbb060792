/*
 * Tests the pure mail helpers. GmailMime builds ASCII-only MIME with optional threading headers,
 * prefixes reply subjects and encodes base64url. MailInboxPayload maps Gmail and Microsoft Graph
 * message JSON into one payload shape. MailConversationPayload summarizes such a payload as the
 * start of a conversation.
 */
using System.Text;
using System.Text.Json;
using MimeKit;
using ValraVan.Plugin.Mail.Arrival;
using ValraVan.Plugin.Mail.Internal;

namespace ValraVan.Tests.Plugins.Mail;

public class MailMessageTests
{
    /// <summary>
    /// Encodes text the way Gmail carries body part data.
    /// </summary>
    private static string B64Url(string text) => GmailMime.ToBase64Url(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void Gmail_mime_encodes_non_ascii_and_threads_under_the_original()
    {
        // The arguments are recipients, subject, body, In-Reply-To and References, with non-ASCII
        // text in the subject and body.
        var raw = GmailMime.Build("\"Ann Lee\" <ann@x.com>, bob@x.com", "Grüße", "Hallo – ü",
            "<orig@x>", "<a@x> <orig@x>");
        var message = MimeMessage.Load(new MemoryStream(raw));

        // Every byte is below 128, so the non-ASCII subject and body must have been encoded.
        Assert.All(raw, b => Assert.True(b < 128));
        Assert.Equal(["ann@x.com", "bob@x.com"], message.To.Mailboxes.Select(m => m.Address));
        // No From header is written.
        Assert.Empty(message.From);
        Assert.Equal("Grüße", message.Subject);
        Assert.Equal("Hallo – ü", message.TextBody.TrimEnd());
        Assert.Equal("orig@x", message.InReplyTo);
        Assert.Equal(["a@x", "orig@x"], message.References);

        // With the threading arguments left out, neither header appears.
        var fresh = MimeMessage.Load(new MemoryStream(GmailMime.Build("bob@x.com", "Hi", "x")));
        Assert.Null(fresh.InReplyTo);
        Assert.Empty(fresh.References);
    }

    /// <summary>
    /// An existing prefix in any letter case is kept, and surrounding spaces are trimmed. Null
    /// becomes a bare "Re:".
    /// </summary>
    [Theory]
    [InlineData("Plan", "Re: Plan")]
    [InlineData("  RE: Plan ", "RE: Plan")]
    [InlineData(null, "Re:")]
    public void Reply_subject_is_prefixed_once(string? subject, string expected)
        => Assert.Equal(expected, GmailMime.ReplySubject(subject));

    /// <summary>
    /// Bytes FB FF are "+/8=" in standard base64. Swapping '+' for '-' and '/' for '_', then
    /// dropping the '=', gives "-_8".
    /// </summary>
    [Fact]
    public void Base64url_has_no_padding_and_no_url_unsafe_characters()
        => Assert.Equal("-_8", GmailMime.ToBase64Url([0xFB, 0xFF]));

    [Fact]
    public void Gmail_message_maps_addresses_thread_and_plain_body()
    {
        // The $$$ raw string treats single braces as JSON and {{{ }}} as interpolation.
        var json = $$$"""
        {"threadId":"t9","snippet":"Hello","internalDate":"0","payload":{"mimeType":"multipart/alternative",
          "headers":[{"name":"from","value":"\"Ann Lee\" <ann@x.com>"},{"name":"To","value":"Me <ME@contoso.com>, bob@x.com"},
                     {"name":"Cc","value":"cat@x.com"},{"name":"Subject","value":"Plan"}],
          "parts":[{"mimeType":"text/html","body":{"data":"{{{B64Url("<b>html</b>")}}}"}},
                   {"mimeType":"multipart/mixed","parts":[{"mimeType":"text/plain","body":{"data":"{{{B64Url("Hello ü")}}}"}}]}]}}
        """;
        var p = MailInboxPayload.FromGmail(JsonDocument.Parse(json).RootElement, "m1", "me@contoso.com");

        Assert.Equal(("ann@x.com", "Ann Lee", "Plan", "t9"), (p.From, p.FromName, p.Subject, p.ConversationId));
        Assert.Equal(["ME@contoso.com", "bob@x.com"], p.To);
        Assert.Equal(["cat@x.com"], p.Cc);
        Assert.True(p.AddressedToMe);
        // The text/plain part nested in multipart/mixed is chosen over the text/html part that
        // comes first.
        Assert.Equal("Hello ü", p.Body);
        // An internalDate of "0" milliseconds maps to the Unix epoch.
        Assert.Equal("1970-01-01T00:00:00.0000000+00:00", p.ReceivedAt);
        Assert.Equal("https://mail.google.com/mail/u/0/#inbox/m1", p.WebLink);
    }

    [Fact]
    public void Graph_message_maps_html_body_to_text_and_starts_a_conversation()
    {
        var json = """
        {"id":"g1","subject":"","from":{"emailAddress":{"address":"ann@x.com","name":""}},
         "toRecipients":[{"emailAddress":{"address":"other@x.com"}},{"emailAddress":{}}],
         "body":{"contentType":"HTML","content":"<p>Tom &amp; Jerry &lt;3</p>"},"conversationId":"c1"}
        """;
        var p = MailInboxPayload.FromGraph(JsonDocument.Parse(json).RootElement, "me@contoso.com");

        // Tags are stripped and HTML entities decoded.
        Assert.Equal("Tom & Jerry <3", p.Body);
        // A recipient with an empty emailAddress is dropped.
        Assert.Equal(["other@x.com"], p.To);
        Assert.False(p.AddressedToMe);
        // An empty sender name becomes null, and a missing received time stays null.
        Assert.Null(p.FromName);
        Assert.Null(p.ReceivedAt);

        // The with-expression copies the payload with a body 5 characters over the limit. The
        // conversation cuts it to exactly LatestBodyLimit, shows "(no subject)" for the empty
        // subject and starts at one message.
        var conversation = MailConversationPayload.From(p with { Body = new string('x', MailConversationPayload.LatestBodyLimit + 5) });
        Assert.Equal(("(no subject)", "ann@x.com", "c1", 1), (conversation.Subject, conversation.StartedBy, conversation.ConversationId, conversation.MessageCount));
        Assert.Equal(MailConversationPayload.LatestBodyLimit, conversation.LatestBody!.Length);
    }
}
