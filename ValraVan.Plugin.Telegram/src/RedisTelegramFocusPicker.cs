/*
 * Keeps the options of one focus-picker message in Redis as camel-case JSON, keyed by chat and
 * message id. Save writes and restarts the expiry, Get reads back, and Clear deletes the key.
 */
using System.Text.Json;
using ValraVan.SharedKernel;
using StackExchange.Redis;

namespace ValraVan.Plugin.Telegram;

/// <inheritdoc/>
public sealed class RedisTelegramFocusPicker : ITelegramFocusPicker
{
    /// <summary>
    /// Every save restarts this window, so options left unread for fifteen minutes vanish and Get
    /// returns null.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(15);

    private readonly IDatabase _db;

    public RedisTelegramFocusPicker(IConnectionMultiplexer redis)
    {
        _db = redis.GetDatabase();
    }

    public Task SaveAsync(
        long chatId, long messageId, FocusPickerOptions options,
        CancellationToken ct = default)
        => _db.StringSetAsync(
            Key(chatId, messageId),
            JsonSerializer.Serialize(options, SafeJson.CamelCase),
            Ttl);

    public async Task<FocusPickerOptions?> GetAsync(
        long chatId, long messageId, CancellationToken ct = default)
    {
        var v = await _db.StringGetAsync(Key(chatId, messageId)).ConfigureAwait(false);
        if (!v.HasValue)
        {
            return null;
        }
        // A stored value that is not valid JSON is reported as absent rather than thrown.
        try
        {
            return JsonSerializer.Deserialize<FocusPickerOptions>(
                (string)v!, SafeJson.CamelCase);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public Task ClearAsync(long chatId, long messageId, CancellationToken ct = default)
        => _db.KeyDeleteAsync(Key(chatId, messageId));

    /// <summary>
    /// For chat 42 and message 7 the key is "telegram:focuspick:42:7".
    /// </summary>
    private static RedisKey Key(long chatId, long messageId)
        => $"telegram:focuspick:{chatId}:{messageId}";
}
