// Stand-in for the Telegram Bot API as 060 (HttpTelegramClient) calls it. Not the real server: each
// bot token has its own state in memory — the updates waiting for getUpdates, the webhook, the
// messages the bot sent per chat, the files users sent. Every call is POST /bot{token}/{method}
// answered by {ok,result} or {ok:false,error_code,description}; under /telegram:
// - getUpdates {offset,timeout} (long-polls; updates below offset are confirmed and dropped; refused
//   while a webhook is set), setWebhook {url,secret_token}, deleteWebhook
// - sendMessage {chat_id,text,parse_mode,reply_markup}, editMessageText {chat_id,message_id,text}
// - getFile {file_id}; GET /file/bot{token}/{file_path} (the bytes)
// What a Telegram user does in the chat app (not part of the Bot API):
// - POST /bot{token}/chats/{chatId}?username= — a user writes to the bot in a private chat: a JSON
//   body {text} is a text message; an audio body is a voice note (its duration read from a WAV
//   header, else ?duration=). Queued as an update for getUpdates.
// - POST /bot{token}/chats/{chatId}/taps {message_id,text} — the user taps an inline button of a
//   message the bot sent; queued as a callback_query update carrying that button's callback_data.
// - GET /bot{token}/chats/{chatId} — the messages the bot sent to that chat.
// Settings: Plugins:Telegram:ApiBaseUrl=http://127.0.0.1:{port}/telegram,
// Plugins:Telegram:Transport=Polling, Plugins:Telegram:BotUsername=<name>; the user's bot token is
// the telegram plugin credential botToken (PUT /api/plugins/telegram/credentials).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace ValraVan.StandIns;

public static class TelegramStandIn
{
    private sealed class Bot
    {
        public List<JsonObject> Updates { get; } = [];
        public Dictionary<long, List<JsonObject>> Sent { get; } = [];
        public Dictionary<string, byte[]> Files { get; } = [];
        public string? Webhook { get; set; }
        public long NextUpdate { get; set; } = 1;
        public long NextMessage { get; set; } = 1;
    }

    public static void MapTelegram(this WebApplication app)
    {
        var bots = new ConcurrentDictionary<string, Bot>();
        var tg = app.MapGroup("/telegram");
        // {token} is the whole segment "bot<token>" (the bot's key): a pattern bot{token} would miss
        // a token that itself holds "bot", such as h1bot-token-123.

        tg.MapPost("/{token:regex(^bot)}/{method}", async (string token, string method, HttpRequest request, CancellationToken ct) =>
        {
            var bot = bots.GetOrAdd(token, _ => new Bot());
            var body = request.ContentLength == 0 ? [] : await JsonNode.ParseAsync(request.Body, cancellationToken: ct) as JsonObject ?? [];
            switch (method)
            {
                case "getUpdates":
                    lock (bot)
                    {
                        if (bot.Webhook is not null)
                            return Fail(409, "Conflict: can't use getUpdates method while webhook is active; use deleteWebhook to delete the webhook first");
                        if ((long?)body["offset"] is { } offset) bot.Updates.RemoveAll(u => (long)u["update_id"]! < offset);
                    }
                    var until = DateTime.UtcNow.AddSeconds(Math.Clamp((int?)body["timeout"] ?? 0, 0, 50));
                    while (true)
                    {
                        lock (bot)
                            if (bot.Updates.Count > 0 || DateTime.UtcNow >= until)
                                return Ok(new JsonArray(bot.Updates.Select(u => (JsonNode)u.DeepClone()).ToArray()));
                        try { await Task.Delay(100, ct); } catch (OperationCanceledException) { return Results.Empty; }
                    }
                case "setWebhook":
                    if (!Uri.TryCreate((string?)body["url"], UriKind.Absolute, out _)) return Fail(400, "Bad Request: bad webhook: invalid URL");
                    lock (bot) bot.Webhook = (string?)body["url"];
                    return Ok(true, "Webhook was set");
                case "deleteWebhook":
                    lock (bot) bot.Webhook = null;
                    return Ok(true, "Webhook was deleted");
                case "sendMessage":
                    if ((long?)body["chat_id"] is not { } chatId || string.IsNullOrEmpty((string?)body["text"]))
                        return Fail(400, "Bad Request: message text is empty");
                    lock (bot)
                    {
                        var message = new JsonObject
                        {
                            ["message_id"] = bot.NextMessage++,
                            ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                            ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private" },
                            ["text"] = (string?)body["text"],
                        };
                        if (body["reply_markup"] is { } markup) message["reply_markup"] = markup.DeepClone();
                        (bot.Sent.TryGetValue(chatId, out var list) ? list : bot.Sent[chatId] = []).Add(message);
                        return Ok(message.DeepClone());
                    }
                case "editMessageText":
                    lock (bot)
                    {
                        var message = bot.Sent.GetValueOrDefault((long?)body["chat_id"] ?? 0)?.FirstOrDefault(m => (long?)m["message_id"] == (long?)body["message_id"]);
                        if (message is null) return Fail(400, "Bad Request: message to edit not found");
                        message["text"] = (string?)body["text"];
                        message.Remove("reply_markup");
                        return Ok(message.DeepClone());
                    }
                case "getFile":
                    lock (bot)
                        return (string?)body["file_id"] is { } fileId && bot.Files.TryGetValue(fileId, out var bytes)
                            ? Ok(new JsonObject { ["file_id"] = fileId, ["file_size"] = bytes.Length, ["file_path"] = $"voice/{fileId}.oga" })
                            : Fail(400, "Bad Request: invalid file_id");
                default:
                    return Fail(404, "Not Found");
            }
        });

        tg.MapGet("/file/{token:regex(^bot)}/voice/{name}", (string token, string name) =>
        {
            var bot = bots.GetOrAdd(token, _ => new Bot());
            lock (bot)
                return bot.Files.TryGetValue(Path.GetFileNameWithoutExtension(name), out var bytes)
                    ? Results.Bytes(bytes, "application/octet-stream")
                    : Results.NotFound();
        });

        tg.MapPost("/{token:regex(^bot)}/chats/{chatId:long}", async (string token, long chatId, string? username, int? duration, HttpRequest request) =>
        {
            var bot = bots.GetOrAdd(token, _ => new Bot());
            var message = new JsonObject
            {
                ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private", ["username"] = username },
                ["from"] = new JsonObject { ["id"] = chatId, ["is_bot"] = false, ["username"] = username },
            };
            byte[]? audio = null;
            if (request.ContentType?.StartsWith("audio/", StringComparison.Ordinal) == true)
            {
                using var buffer = new MemoryStream();
                await request.Body.CopyToAsync(buffer);
                audio = buffer.ToArray();
            }
            else if ((string?)(await JsonNode.ParseAsync(request.Body))?["text"] is { } text)
                message["text"] = text;
            else return Results.BadRequest(new { error = "a JSON {text} or an audio/* body is required" });

            lock (bot)
            {
                message["message_id"] = bot.NextMessage++;
                if (audio is not null)
                {
                    var fileId = Guid.NewGuid().ToString("N");
                    bot.Files[fileId] = audio;
                    message["voice"] = new JsonObject
                    {
                        ["file_id"] = fileId,
                        ["file_unique_id"] = fileId[..8],
                        ["duration"] = WhisperStandIn.WavSeconds(audio) is { } seconds ? (int)Math.Ceiling(seconds) : duration ?? 0,
                        ["mime_type"] = request.ContentType,
                        ["file_size"] = audio.Length,
                    };
                }
                var update = new JsonObject { ["update_id"] = bot.NextUpdate++, ["message"] = message };
                bot.Updates.Add(update);
                return Results.Json(update);
            }
        });

        tg.MapPost("/{token:regex(^bot)}/chats/{chatId:long}/taps", async (string token, long chatId, HttpRequest request) =>
        {
            var bot = bots.GetOrAdd(token, _ => new Bot());
            var tap = await JsonNode.ParseAsync(request.Body) as JsonObject;
            lock (bot)
            {
                var message = bot.Sent.GetValueOrDefault(chatId)?.FirstOrDefault(m => (long?)m["message_id"] == (long?)tap?["message_id"]);
                var button = (message?["reply_markup"]?["inline_keyboard"] as JsonArray)?.SelectMany(row => row as JsonArray ?? [])
                    .FirstOrDefault(b => (string?)b?["text"] == (string?)tap?["text"]);
                if (message is null || button is null) return Results.NotFound(new { error = "no such button on that message" });
                var update = new JsonObject
                {
                    ["update_id"] = bot.NextUpdate++,
                    ["callback_query"] = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString("N"),
                        ["from"] = new JsonObject { ["id"] = chatId, ["is_bot"] = false },
                        ["message"] = message.DeepClone(),
                        ["data"] = (string?)button["callback_data"],
                    },
                };
                bot.Updates.Add(update);
                return Results.Json(update);
            }
        });

        tg.MapGet("/{token:regex(^bot)}/chats/{chatId:long}", (string token, long chatId) =>
        {
            var bot = bots.GetOrAdd(token, _ => new Bot());
            lock (bot)
                return Results.Json(new JsonArray((bot.Sent.GetValueOrDefault(chatId) ?? []).Select(m => (JsonNode)m.DeepClone()).ToArray()));
        });
    }

    private static IResult Ok(JsonNode result, string? description = null) =>
        Results.Json(new JsonObject { ["ok"] = true, ["result"] = result, ["description"] = description });

    private static IResult Fail(int code, string description) =>
        Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description }, statusCode: code);
}
