/*
 * Sends Telegram Bot API calls over one injected HttpClient, and every method but the file
 * download goes through CallAsync, which posts JSON and unwraps the result. Default-token
 * overloads pass the configured bot token, while token-taking overloads let callers use any bot.
 * Send variants chain down to SendAsync, which pulls out the new message id, and the bool variants
 * only test that id or result for null. File download first resolves a path with getFile, then
 * fetches the bytes from the separate file route.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// <see cref="ITelegramClient"/> over the Bot API: every call is a JSON POST to
/// <c>{ApiBaseUrl}/bot{token}/{method}</c> answered by <c>{ ok, result, description }</c>.
/// A refused or unreachable call is logged (method and status only — the URL carries the token)
/// and reported as <c>false</c> / <c>null</c> / empty.
/// </summary>
public sealed class HttpTelegramClient : ITelegramClient
{
    /// <summary>
    /// Null fields are left out of the JSON, so a null parse_mode or offset is omitted rather than
    /// sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly TelegramOptions _options;
    private readonly ILogger<HttpTelegramClient> _logger;

    public HttpTelegramClient(HttpClient http, IOptions<TelegramOptions> options, ILogger<HttpTelegramClient> logger)
    {
        _http = http;
        // The options object is captured once here and reused for every call.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// An empty ApiBaseUrl falls back to the public Bot API host. The trailing slash is trimmed so
    /// the paths below join with a single slash.
    /// </summary>
    private string BaseUrl => (string.IsNullOrEmpty(_options.ApiBaseUrl) ? "https://api.telegram.org" : _options.ApiBaseUrl).TrimEnd('/');

    /// <summary>
    /// Only the default token counts here; the token-taking overloads work without it.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_options.BotToken);

    public Task<bool> SendMessageAsync(long chatId, string text, CancellationToken ct = default)
        => SendMessageWithTokenAsync(_options.BotToken, chatId, text, ct);

    public Task<bool> SetWebhookAsync(string url, string secretToken, CancellationToken ct = default)
        => SetWebhookWithTokenAsync(_options.BotToken, url, secretToken, ct);

    /// <summary>
    /// Asks the server to keep updates that are already queued rather than drop them.
    /// </summary>
    public async Task<bool> DeleteWebhookAsync(string botToken, CancellationToken ct = default)
        => await CallAsync(botToken, "deleteWebhook", new { drop_pending_updates = false }, ct) is not null;

    public async Task<IReadOnlyList<JsonElement>> GetUpdatesAsync(
        string botToken, long? offset, int timeoutSeconds, CancellationToken ct = default)
    {
        // A null offset is omitted. Any non-array result, including a failed call, yields an empty
        // list.
        var result = await CallAsync(botToken, "getUpdates", new { offset, timeout = timeoutSeconds }, ct);
        return result is { ValueKind: JsonValueKind.Array } updates ? updates.EnumerateArray().ToList() : [];
    }

    /// <summary>
    /// This overload defaults to MarkdownV2, whereas passing a null parse mode to the five-argument
    /// overload sends plain text.
    /// </summary>
    public Task<bool> SendMessageWithTokenAsync(string botToken, long chatId, string text, CancellationToken ct = default)
        => SendMessageWithTokenAsync(botToken, chatId, text, TelegramParseModes.MarkdownV2, ct);

    public async Task<bool> SendMessageWithTokenAsync(
        string botToken, long chatId, string text, string? parseMode, CancellationToken ct = default)
        => await SendMessageReturningIdAsync(botToken, chatId, text, parseMode, ct) is not null;

    public Task<long?> SendMessageReturningIdAsync(
        string botToken, long chatId, string text, string? parseMode = null, CancellationToken ct = default)
        => SendAsync(botToken, new { chat_id = chatId, text, parse_mode = parseMode }, ct);

    /// <summary>
    /// The keyboard goes out as reply_markup, built by Markup.
    /// </summary>
    public Task<long?> SendMessageWithKeyboardReturningIdAsync(
        string botToken, long chatId, string text, InlineKeyboard keyboard, string? parseMode,
        CancellationToken ct = default)
        => SendAsync(botToken, new { chat_id = chatId, text, parse_mode = parseMode, reply_markup = Markup(keyboard) }, ct);

    public async Task<bool> EditMessageTextAsync(
        string botToken, long chatId, long messageId, string text, string? parseMode,
        CancellationToken ct = default)
        => await CallAsync(botToken, "editMessageText",
            new { chat_id = chatId, message_id = messageId, text, parse_mode = parseMode }, ct) is not null;

    public Task<bool> SendMessageWithKeyboardAsync(
        string botToken, long chatId, string text, InlineKeyboard keyboard, CancellationToken ct = default)
        => SendMessageWithKeyboardAsync(botToken, chatId, text, keyboard, null, ct);

    public async Task<bool> SendMessageWithKeyboardAsync(
        string botToken, long chatId, string text, InlineKeyboard keyboard, string? parseMode,
        CancellationToken ct = default)
        => await SendMessageWithKeyboardReturningIdAsync(botToken, chatId, text, keyboard, parseMode, ct) is not null;

    public async Task<bool> SetWebhookWithTokenAsync(string botToken, string url, string secretToken, CancellationToken ct = default)
        => await CallAsync(botToken, "setWebhook", new { url, secret_token = secretToken }, ct) is not null;

    public async Task<byte[]?> GetFileBytesAsync(string botToken, string fileId, CancellationToken ct = default)
    {
        var file = await CallAsync(botToken, "getFile", new { file_id = fileId }, ct);
        // Needs an object result with a non-empty file_path. Anything else, including a failed
        // getFile, returns null before any download.
        if (file is not { ValueKind: JsonValueKind.Object } f
            || !f.TryGetProperty("file_path", out var p) || p.GetString() is not { Length: > 0 } path)
            return null;
        // Network errors and timeouts are logged and return null; a cancellation through the
        // caller's own token propagates.
        try
        {
            // The download URL also carries the token, on the file route rather than the method
            // route.
            using var resp = await _http.GetAsync($"{BaseUrl}/file/bot{botToken}/{path}", ct);
            if (resp.IsSuccessStatusCode) return await resp.Content.ReadAsByteArrayAsync(ct);
            _logger.LogWarning("Telegram file download failed with status {Status}", (int)resp.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogWarning("Telegram file download failed: {Error}", ex.Message);
        }
        return null;
    }

    private async Task<long?> SendAsync(string botToken, object payload, CancellationToken ct)
    {
        var sent = await CallAsync(botToken, "sendMessage", payload, ct);
        // Null unless the call returned an object whose message_id reads as a 64-bit integer.
        return sent is { ValueKind: JsonValueKind.Object } m && m.TryGetProperty("message_id", out var id) && id.TryGetInt64(out var messageId)
            ? messageId
            : null;
    }

    /// <summary>
    /// Each row becomes an array of buttons. For example, one row of Approve and Deny becomes
    /// [[{text, callback_data}, {text, callback_data}]].
    /// </summary>
    private static object Markup(InlineKeyboard keyboard) => new
    {
        inline_keyboard = keyboard.Rows.Select(row => row.Select(b => new { text = b.Label, callback_data = b.CallbackData })),
    };

    /// <summary>The <c>result</c> of a successful call; null when there is no token or the call failed.</summary>
    private async Task<JsonElement?> CallAsync(string botToken, string method, object payload, CancellationToken ct)
    {
        // No token short-circuits to null without an HTTP call.
        if (string.IsNullOrEmpty(botToken)) return null;
        // Only HTTP failures and timeouts not caused by ct are caught; the caller's own
        // cancellation propagates.
        try
        {
            using var resp = await _http.PostAsJsonAsync($"{BaseUrl}/bot{botToken}/{method}", payload, s_json, ct);
            // The body is read before the status is checked because refusals also carry a JSON
            // description to log.
            var body = await resp.Content.ReadAsStringAsync(ct);
            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(body);
                // Cloned so that the element outlives the disposed document.
                root = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                _logger.LogWarning("Telegram {Method} returned status {Status} with a non-JSON body", method, (int)resp.StatusCode);
                return null;
            }
            // Success needs both a 2xx status and ok set to true. A missing result returns the
            // whole root, which is still non-null and so counts as success.
            if (resp.IsSuccessStatusCode && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return root.TryGetProperty("result", out var result) ? result : root;
            // Refusals log the method, the status and Telegram's description, never the URL, which
            // holds the token.
            var description = root.TryGetProperty("description", out var d) ? d.ToString() : null;
            _logger.LogWarning("Telegram {Method} refused with status {Status}: {Description}", method, (int)resp.StatusCode, description);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogWarning("Telegram {Method} could not be reached: {Error}", method, ex.Message);
            return null;
        }
    }
}
