// Stand-in for Microsoft Graph mail as 053 (MailPlugin, its typed handlers, MailArrivalPoller,
// MailConversationFetcher) calls it. Not the real server: mailboxes live in memory. /me is the
// mailbox of the bearer token (any token is accepted); /users/{address} is the mailbox of that
// address. A sent message lands in the sender's Sent Items and in the Inbox of each recipient's
// /users/{address} mailbox; a draft lands in Drafts. Under /graph, for /me and /users/{address}:
// - GET /messages?$search="words"|$filter=conversationId eq 'x'&$top= (every folder, newest first)
// - GET /messages/{id}; GET /mailFolders; GET /mailFolders/{folder}; GET /mailFolders/{folder}/messages?$top=
// - POST /messages {subject,body,toRecipients} (a draft) → 201; POST /sendMail {message} → 202
// Settings: Plugins:Mail:Enabled=true, Plugins:Mail:GraphBaseUrl=http://127.0.0.1:{port}/graph; the
// account is added with the mail_add_connection tool (provider microsoft, any accessToken).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValraVan.StandIns;

public static class GraphMailStandIn
{
    private static readonly string[] Folders = ["inbox", "drafts", "sentitems"];
    private static readonly Dictionary<string, string> FolderNames = new() { ["inbox"] = "Inbox", ["drafts"] = "Drafts", ["sentitems"] = "Sent Items" };

    public static void MapGraphMail(this WebApplication app)
    {
        var mailboxes = new ConcurrentDictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
        var graph = app.MapGroup("/graph").RequireBearer(
            Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty." } }, statusCode: 401));

        // The /me mailbox is keyed by the token and /users/{address} by the address, so the two
        // are kept apart here, unlike Graph, where /me is the signed-in user's own mailbox.
        List<JsonObject> Mailbox(HttpContext http) => mailboxes.GetOrAdd(
            http.Request.RouteValues["address"] is string address ? address : "token:" + StandInServer.Bearer(http.Request), _ => []);

        foreach (var box in new[] { graph.MapGroup("/me"), graph.MapGroup("/users/{address}") })
        {
            box.MapGet("/messages", (HttpContext http) =>
            {
                var query = http.Request.Query;
                var words = Regex.Matches(query["$search"].ToString().Trim('"'), "\\S+").Select(m => m.Value).ToList();
                // Only a conversationId eq filter is read; any other $filter is ignored and
                // matches every message, where Graph would apply or reject it.
                var conversation = Regex.Match(query["$filter"].ToString(), "conversationId eq '(.*)'").Groups[1].Value.Replace("''", "'");
                var mailbox = Mailbox(http);
                lock (mailbox)
                    return Page(mailbox.Where(m => words.All(w => Text(m).Contains(w, StringComparison.OrdinalIgnoreCase))
                        && (conversation.Length == 0 || (string?)m["conversationId"] == conversation)), query["$top"]);
            });
            box.MapGet("/messages/{id}", (HttpContext http, string id) =>
            {
                var mailbox = Mailbox(http);
                lock (mailbox)
                    return mailbox.FirstOrDefault(m => (string?)m["id"] == id) is { } message
                        ? Results.Json(message.DeepClone())
                        : Results.Json(new { error = new { code = "ErrorItemNotFound", message = "The specified object was not found in the store." } }, statusCode: 404);
            });
            box.MapGet("/mailFolders", (HttpContext http) => Results.Json(new JsonObject
            {
                ["value"] = new JsonArray(Folders.Select(f => (JsonNode)Folder(Mailbox(http), f)).ToArray()),
            }));
            // Only these three well-known names are known to this stub; Graph also serves other
            // folders and accepts folder ids.
            box.MapGet("/mailFolders/{folder}", (HttpContext http, string folder) => Folders.Contains(folder.ToLowerInvariant())
                ? Results.Json(Folder(Mailbox(http), folder.ToLowerInvariant()))
                : Results.Json(new { error = new { code = "ErrorInvalidIdMalformed", message = "Id is malformed." } }, statusCode: 400));
            box.MapGet("/mailFolders/{folder}/messages", (HttpContext http, string folder) =>
            {
                var mailbox = Mailbox(http);
                lock (mailbox)
                    return Page(mailbox.Where(m => (string?)m["parentFolderId"] == folder.ToLowerInvariant()), http.Request.Query["$top"]);
            });

            box.MapPost("/messages", async (HttpContext http) =>
            {
                if (await JsonNode.ParseAsync(http.Request.Body) is not JsonObject body) return Results.BadRequest();
                var draft = Store(Mailbox(http), body, "drafts", http);
                return Results.Json(draft.DeepClone(), statusCode: 201);
            });
            // Only toRecipients get an Inbox copy and saveToSentItems is ignored, unlike Graph,
            // which also delivers to cc and bcc recipients and honours that flag.
            box.MapPost("/sendMail", async (HttpContext http) =>
            {
                if (await JsonNode.ParseAsync(http.Request.Body) is not JsonObject { } body || body["message"] is not JsonObject message
                    || message["toRecipients"] is not JsonArray { Count: > 0 } to)
                    return Results.Json(new { error = new { code = "ErrorInvalidRecipients", message = "At least one recipient is required." } }, statusCode: 400);
                var sent = Store(Mailbox(http), message, "sentitems", http);
                foreach (var address in to.Select(r => (string?)r?["emailAddress"]?["address"]).OfType<string>())
                    Store(mailboxes.GetOrAdd(address, _ => []), sent, "inbox", http);
                return Results.StatusCode(202);
            });
        }
    }

    private static JsonObject Store(List<JsonObject> mailbox, JsonObject source, string folder, HttpContext http)
    {
        var id = Guid.NewGuid().ToString("N");
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var content = (string?)source["body"]?["content"] ?? "";
        var owner = http.Request.RouteValues["address"] as string;
        var message = new JsonObject
        {
            ["id"] = id,
            ["conversationId"] = (string?)source["conversationId"] ?? id,
            ["subject"] = (string?)source["subject"] ?? "",
            ["body"] = new JsonObject { ["contentType"] = (string?)source["body"]?["contentType"] ?? "Text", ["content"] = content },
            ["bodyPreview"] = content.Length > 255 ? content[..255] : content,
            ["from"] = source["from"]?.DeepClone() ?? new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = owner ?? "me" } },
            ["toRecipients"] = source["toRecipients"]?.DeepClone() ?? new JsonArray(),
            ["ccRecipients"] = source["ccRecipients"]?.DeepClone() ?? new JsonArray(),
            ["receivedDateTime"] = now,
            ["sentDateTime"] = folder == "drafts" ? null : now,
            ["isRead"] = folder != "inbox",
            ["isDraft"] = folder == "drafts",
            ["parentFolderId"] = folder,
            ["webLink"] = $"{http.Request.Scheme}://{http.Request.Host}/graph/owa/{id}",
        };
        lock (mailbox) mailbox.Add(message);
        return message;
    }

    private static string Text(JsonObject m) =>
        $"{m["subject"]} {m["body"]?["content"]} {m["from"]?["emailAddress"]?["address"]} {m["toRecipients"]}";

    private static JsonObject Folder(List<JsonObject> mailbox, string folder)
    {
        lock (mailbox)
            return new JsonObject
            {
                ["id"] = folder,
                ["displayName"] = FolderNames[folder],
                ["totalItemCount"] = mailbox.Count(m => (string?)m["parentFolderId"] == folder),
                ["unreadItemCount"] = mailbox.Count(m => (string?)m["parentFolderId"] == folder && m["isRead"]?.GetValue<bool>() == false),
            };
    }

    private static IResult Page(IEnumerable<JsonObject> messages, string? top) => Results.Json(new JsonObject
    {
        ["value"] = new JsonArray(messages.Reverse().Take(int.TryParse(top, out var n) ? n : 10).Select(m => (JsonNode)m.DeepClone()).ToArray()),
    });
}
