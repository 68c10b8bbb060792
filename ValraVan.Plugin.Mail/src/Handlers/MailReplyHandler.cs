using System.Net.Http.Json;
using System.Text.Json;

using ValraVan.Plugin.Mail.Internal;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>Handles the 'reply' mail command.</summary>
public sealed class MailReplyHandler : Dispatch.ISendHandler<Commands.MailReplyCommand>
{
    private readonly MailClientFactory _clients;

    public MailReplyHandler(MailClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(Commands.MailReplyCommand message, CancellationToken ct)
    {
        // Checked before any client is built, so a missing id never costs a token lookup or a
        // network call.
        if (string.IsNullOrWhiteSpace(message.Id))
            throw new PluginException("A reply needs the message it is replying to.", "MESSAGE_ID_REQUIRED");

        var (http, graph, baseUrl) = await _clients.CreateAsync(message.Context, message.Connection, ct);

        if (graph)
        {
            // ReplyAll only changes the endpoint on Graph; the Gmail path below ignores it.
            var endpoint = message.ReplyAll ? "replyAll" : "reply";
            var url = $"{baseUrl}/messages/{Uri.EscapeDataString(message.Id)}/{endpoint}";
            // Graph builds recipients, subject and threading itself, so only the body text is sent
            // as the reply comment.
            var resp = await http.PostAsJsonAsync(url, new { comment = message.Body }, ct);
            await MailPlugin.EnsureSuccess(resp, ct);
        }
        else
        {
            await ReplyThroughGmailAsync(http, message, ct);
        }

        message.Success = true;
    }

    // ── Gmail ───────────────────────────────────────────────────────────────
    // Gmail has no reply endpoint, and a null threadId simply starts a new thread on
    // send rather than failing.  So the threading has to be reproduced here or the
    // reply is delivered but displayed as a message nobody asked for, while answering
    // it.  The original's key travels as a parameter, never as text inside the body: a
    // body that passes through an LLM is there to be paraphrased, and a reference
    // quietly rewritten is a reply nobody can prove was theirs.

    private async Task ReplyThroughGmailAsync(
        HttpClient client,
        Commands.MailReplyCommand message,
        CancellationToken ct)
    {
        // Only the headers needed for addressing and threading are requested, keeping the fetch to
        // metadata rather than the full message.
        var getUrl = $"{_clients.GmailMe}/messages/{Uri.EscapeDataString(message.Id)}"
            + "?format=metadata&metadataHeaders=Message-ID&metadataHeaders=Subject&metadataHeaders=From"
            + "&metadataHeaders=Reply-To&metadataHeaders=References";
        var metadata = await client.GetAsync(getUrl, ct).ConfigureAwait(false);
        await MailPlugin.EnsureSuccess(metadata, ct).ConfigureAwait(false);

        var original = SafeJson.Parse(await metadata.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).RootElement;

        // threadId may be absent; it is then sent as null and Gmail starts a new thread.
        string? threadId = original.TryGetProperty("threadId", out var tid) ? tid.GetString() : null;
        // Reply-To takes precedence over From, matching how mail clients choose the reply address.
        var to = Header(original, "Reply-To") ?? Header(original, "From");
        if (string.IsNullOrWhiteSpace(to))
            throw new PluginException("The message being replied to names no sender, so there is nobody to reply to.", "NO_REPLY_ADDRESS");

        // Message-ID and References are passed so the MIME builder can set the threading headers;
        // either may be null when the original lacks it.
        var raw = GmailMime.ToBase64Url(GmailMime.Build(
            to,
            GmailMime.ReplySubject(Header(original, "Subject")),
            message.Body,
            Header(original, "Message-ID"),
            Header(original, "References")));

        // ReplyAll has no effect on this path; the reply goes to the original sender only.
        var send = await client.PostAsJsonAsync(
            $"{_clients.GmailMe}/messages/send",
            new { raw, threadId },
            ct).ConfigureAwait(false);
        await MailPlugin.EnsureSuccess(send, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pulls one header out of a Gmail message resource, comparing case-insensitively
    /// because servers are free to report them however they like.
    /// </summary>
    private static string? Header(JsonElement message, string name)
    {
        if (!message.TryGetProperty("payload", out var payload) ||
            !payload.TryGetProperty("headers", out var headers))
            return null;

        // The first matching header wins, so a repeated header name yields only its first value.
        foreach (var header in headers.EnumerateArray())
        {
            if (header.TryGetProperty("name", out var n) &&
                string.Equals(n.GetString(), name, StringComparison.OrdinalIgnoreCase) &&
                header.TryGetProperty("value", out var value))
                return value.GetString();
        }

        return null;
    }
}
