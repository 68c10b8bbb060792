// Stand-in for the Gmail API as 053 (MailPlugin, its typed handlers, MailArrivalPoller,
// MailConversationFetcher) calls it. Not the real server: one mailbox per bearer token (any token is
// accepted), in memory. Sent and drafted messages are the RFC 5322 text the plugin sends in "raw"
// (base64url), read with MimeKit; a sent message is labelled SENT, a draft DRAFT. Under /gmail:
// - GET /users/me/messages?q=words&labelIds=&maxResults= → {messages:[{id,threadId}],resultSizeEstimate}
// - GET /users/me/messages/{id}?format=full|metadata → {id,threadId,labelIds,snippet,internalDate,payload}
// - GET /users/me/threads/{id}; GET /users/me/labels
// - POST /users/me/messages/send {raw,threadId}; POST /users/me/drafts {message:{raw}}
// Settings: Plugins:Mail:Enabled=true, Plugins:Mail:GmailBaseUrl=http://127.0.0.1:{port}/gmail; the
// account is added with the mail_add_connection tool (provider google, any accessToken).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using MimeKit;
using static ValraVan.StandIns.StandInServer;

namespace ValraVan.StandIns;

public static class GmailStandIn
{
    private sealed record Mail(string Id, string ThreadId, string[] Labels, MimeMessage Message, long InternalDate);

    public static void MapGmail(this WebApplication app)
    {
        var mailboxes = new ConcurrentDictionary<string, List<Mail>>();
        var gmail = app.MapGroup("/gmail/users/me").RequireBearer(GoogleError(401, "Request is missing required authentication credential."));

        List<Mail> Mailbox(HttpRequest request) => mailboxes.GetOrAdd(Bearer(request)!, _ => []);

        gmail.MapGet("/messages", (HttpRequest request, string? q, string? labelIds, int? maxResults) =>
        {
            // Each word is matched as plain text against subject, addresses and text body, unlike
            // Gmail, which reads operators such as from: or subject: as search terms.
            var words = (q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var mailbox = Mailbox(request);
            List<Mail> hits;
            // Here labelIds is one exact label and pageToken is ignored, with no nextPageToken
            // returned, unlike Gmail, which takes several labelIds and pages its results.
            lock (mailbox)
                hits = mailbox.Where(m => (labelIds is null || m.Labels.Contains(labelIds))
                        && words.All(w => $"{m.Message.Subject} {m.Message.To} {m.Message.From} {m.Message.TextBody}".Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .Reverse().ToList();
            return Results.Json(new JsonObject
            {
                ["messages"] = new JsonArray(hits.Take(maxResults ?? 100).Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["threadId"] = m.ThreadId }).ToArray()),
                ["resultSizeEstimate"] = hits.Count,
            });
        });

        // Any format other than metadata gives the full form in this stub, while Gmail also serves
        // minimal and raw.
        gmail.MapGet("/messages/{id}", (HttpRequest request, string id, string? format) =>
        {
            var mailbox = Mailbox(request);
            lock (mailbox)
                return mailbox.FirstOrDefault(m => m.Id == id) is { } mail
                    ? Results.Json(Json(mail, format != "metadata", request.Query["metadataHeaders"].ToArray()))
                    : GoogleError(404, "Requested entity was not found.");
        });

        gmail.MapGet("/threads/{id}", (HttpRequest request, string id) =>
        {
            var mailbox = Mailbox(request);
            lock (mailbox)
            {
                var thread = mailbox.Where(m => m.ThreadId == id).ToList();
                return thread.Count == 0
                    ? GoogleError(404, "Requested entity was not found.")
                    : Results.Json(new JsonObject { ["id"] = id, ["messages"] = new JsonArray(thread.Select(m => (JsonNode)Json(m, true, [])).ToArray()) });
            }
        });

        // Only INBOX, SENT, DRAFT and labels already stored come back, all typed system, unlike
        // Gmail, which also lists its other system labels and user labels.
        gmail.MapGet("/labels", (HttpRequest request) =>
        {
            var mailbox = Mailbox(request);
            lock (mailbox)
                return Results.Json(new JsonObject
                {
                    ["labels"] = new JsonArray(new[] { "INBOX", "SENT", "DRAFT" }.Concat(mailbox.SelectMany(m => m.Labels)).Distinct()
                        .Select(l => (JsonNode)new JsonObject { ["id"] = l, ["name"] = l, ["type"] = "system" }).ToArray()),
                });
        });

        // A sent message stays only in the sender's mailbox with the threadId kept as given,
        // unlike Gmail, which delivers it to its recipients.
        Mail? Store(HttpRequest request, string? raw, string? threadId, string label)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var message = MimeMessage.Load(new MemoryStream(Base64Url.DecodeFromChars(raw)));
            var id = Guid.NewGuid().ToString("N")[..16];
            var mail = new Mail(id, threadId ?? id, [label], message, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var mailbox = Mailbox(request);
            lock (mailbox) mailbox.Add(mail);
            return mail;
        }

        gmail.MapPost("/messages/send", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            return Store(request, (string?)body?["raw"], (string?)body?["threadId"], "SENT") is { } mail
                ? Results.Json(new JsonObject { ["id"] = mail.Id, ["threadId"] = mail.ThreadId, ["labelIds"] = new JsonArray("SENT") })
                : GoogleError(400, "Invalid value for ByteString: raw is required.");
        });

        gmail.MapPost("/drafts", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            return Store(request, (string?)body?["message"]?["raw"], null, "DRAFT") is { } mail
                ? Results.Json(new JsonObject
                {
                    ["id"] = "r-" + mail.Id,
                    ["message"] = new JsonObject { ["id"] = mail.Id, ["threadId"] = mail.ThreadId, ["labelIds"] = new JsonArray("DRAFT") },
                })
                : GoogleError(400, "Invalid value for ByteString: message.raw is required.");
        });
    }

    private static JsonObject Json(Mail mail, bool full, string[] metadataHeaders)
    {
        var text = mail.Message.TextBody ?? "";
        var headers = mail.Message.Headers
            .Where(h => full || metadataHeaders.Length == 0 || metadataHeaders.Contains(h.Field, StringComparer.OrdinalIgnoreCase))
            .Select(h => (JsonNode)new JsonObject { ["name"] = h.Field, ["value"] = h.Value }).ToArray();
        var payload = new JsonObject { ["mimeType"] = mail.Message.Body?.ContentType.MimeType ?? "text/plain", ["headers"] = new JsonArray(headers) };
        if (full)
        {
            payload["body"] = new JsonObject { ["size"] = Encoding.UTF8.GetByteCount(text), ["data"] = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text)) };
        }
        return new JsonObject
        {
            ["id"] = mail.Id,
            ["threadId"] = mail.ThreadId,
            ["labelIds"] = new JsonArray(mail.Labels.Select(l => (JsonNode)l).ToArray()),
            ["snippet"] = text.Length > 200 ? text[..200].Trim() : text.Trim(),
            ["internalDate"] = mail.InternalDate.ToString(),
            ["payload"] = payload,
        };
    }
}
