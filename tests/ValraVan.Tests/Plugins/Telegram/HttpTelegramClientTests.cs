/*
 * Checks how HttpTelegramClient shapes Bot API requests and reads replies, using BotApiRecorder as
 * the HTTP handler so each call's path and JSON body can be inspected. Each test scripts replies
 * per Bot API method, calls the client, then asserts on the recorded calls and the returned
 * values. The tests cover inline keyboards, the default parse mode, three kinds of refused call, a
 * client with no token, and the webhook, polling and file download calls.
 */
using System.Net;
using System.Text.Json;
using ValraVan.Plugin.Telegram;

namespace ValraVan.Tests.Plugins.Telegram;

public class HttpTelegramClientTests
{
    private readonly BotApiRecorder _api = new();

    [Fact]
    public async Task Keyboard_send_posts_chat_text_mode_and_inline_keyboard_and_returns_message_id()
    {
        // Scripted so the returned id, 42, can be told apart from the recorder's default reply,
        // which carries message_id 7.
        _api.Answer("sendMessage", """{"ok":true,"result":{"message_id":42}}""");
        // Stacked gives each button its own row, so two buttons make two rows and the "No" button
        // is the only cell of row 1.
        var keyboard = InlineKeyboard.Stacked(new InlineKeyboardButton("Yes", "fpin:0"), new InlineKeyboardButton("No", "fpin:1"));

        var id = await _api.Client().SendMessageWithKeyboardReturningIdAsync("123:abc", 55, "pick", keyboard, "MarkdownV2");

        Assert.Equal(42, id);
        var (path, body) = Assert.Single(_api.Calls);
        // The token goes into the path after "bot", so the token "123:abc" gives
        // "/bot123:abc/sendMessage".
        Assert.Equal("/bot123:abc/sendMessage", path);
        Assert.Equal(55, body.GetProperty("chat_id").GetInt64());
        Assert.Equal("pick", body.GetProperty("text").GetString());
        Assert.Equal("MarkdownV2", body.GetProperty("parse_mode").GetString());
        var rows = body.GetProperty("reply_markup").GetProperty("inline_keyboard");
        Assert.Equal(2, rows.GetArrayLength());
        Assert.Equal("fpin:1", rows[1][0].GetProperty("callback_data").GetString());
        Assert.Equal("No", rows[1][0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task Plain_send_is_MarkdownV2_unless_a_null_mode_is_given()
    {
        var client = _api.Client();

        // In a regular C# string "a\\." is a backslash before the dot, the escape MarkdownV2 needs
        // for a literal dot.
        Assert.True(await client.SendMessageWithTokenAsync("t", 1, "a\\.", CancellationToken.None));
        Assert.True(await client.SendMessageWithTokenAsync("t", 1, "a.", parseMode: null));

        var bodies = _api.Bodies("sendMessage");
        Assert.Equal("MarkdownV2", bodies[0].GetProperty("parse_mode").GetString());
        // An explicit null mode must leave parse_mode out of the body altogether, not send it as
        // null.
        Assert.False(bodies[1].TryGetProperty("parse_mode", out _));
    }

    /// <summary>
    /// Three failure shapes: an HTTP error with a JSON error body, HTTP 200 with ok:false, and an
    /// HTTP error whose body is not JSON. Every call must report failure as false or null rather
    /// than throw.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"ok":false,"description":"Bad Request: can't parse entities"}""")]
    [InlineData(HttpStatusCode.OK, """{"ok":false}""")]
    [InlineData(HttpStatusCode.BadGateway, "<html>")]
    public async Task Refused_call_reports_failure(HttpStatusCode status, string body)
    {
        // Answer returns the recorder itself, so replies for several methods can be chained.
        _api.Answer("sendMessage", body, status).Answer("setWebhook", body, status);
        var client = _api.Client();

        Assert.False(await client.SendMessageWithTokenAsync("t", 1, "x", CancellationToken.None));
        Assert.Null(await client.SendMessageReturningIdAsync("t", 1, "x"));
        Assert.False(await client.SetWebhookWithTokenAsync("t", "https://h/telegram", "s"));
    }

    [Fact]
    public async Task No_token_means_no_call()
    {
        // An empty token must make the client unconfigured and stop it before any HTTP call, which
        // the empty Calls list proves.
        var client = _api.Client(botToken: "");

        Assert.False(client.IsConfigured);
        Assert.False(await client.SendMessageAsync(1, "x"));
        Assert.Empty(_api.Calls);
    }

    [Fact]
    public async Task Webhook_updates_and_file_requests_carry_their_parameters()
    {
        // The second update has no message, yet both updates are expected back, so the client must
        // not filter updates by content.
        _api.Answer("getUpdates", """{"ok":true,"result":[{"update_id":9,"message":{}},{"update_id":10}]}""")
            .Answer("getFile", """{"ok":true,"result":{"file_id":"f1","file_path":"voice/file_3.oga"}}""");
        // setWebhook takes no token argument and must use this configured token, while the other
        // two calls pass "u:tok" explicitly.
        var client = _api.Client(botToken: "opt:tok");

        Assert.True(await client.SetWebhookAsync("https://webhooks.example.org/telegram", "s3cret"));
        var updates = await client.GetUpdatesAsync("u:tok", 9, 25);
        var bytes = await client.GetFileBytesAsync("u:tok", "f1");

        var hook = Assert.Single(_api.Bodies("setWebhook"));
        // Calls[0] is the setWebhook call because it is made first.
        Assert.Equal("/botopt:tok/setWebhook", _api.Calls[0].Path);
        Assert.Equal("https://webhooks.example.org/telegram", hook.GetProperty("url").GetString());
        Assert.Equal("s3cret", hook.GetProperty("secret_token").GetString());
        var poll = Assert.Single(_api.Bodies("getUpdates"));
        Assert.Equal((9, 25), (poll.GetProperty("offset").GetInt64(), poll.GetProperty("timeout").GetInt32()));
        Assert.Equal([9L, 10L], updates.Select(u => u.GetProperty("update_id").GetInt64()));
        Assert.Equal("f1", Assert.Single(_api.Bodies("getFile")).GetProperty("file_id").GetString());
        // The last call is the download. Its path joins "/file/bot", the token, and the file_path
        // returned by getFile, and the recorder answers every "/file/" path with the bytes 1, 2,
        // 3.
        Assert.Equal("/file/botu:tok/voice/file_3.oga", _api.Calls[^1].Path);
        Assert.Equal([1, 2, 3], bytes!);
    }
}
