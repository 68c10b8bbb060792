using System.Security.Cryptography;
using System.Text.Json;
using StackExchange.Redis;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Redis <see cref="IBindCodeStore"/>: one key per code (<c>tg:bindcode:{code}</c>) holding the
/// issuing user and tenant, expiring with the code. Redemption is a single GETDEL, so a code
/// binds at most one chat.
/// </summary>
public sealed class RedisBindCodeStore : IBindCodeStore
{
    /// <summary>Every code starts with this prefix; the rest is <see cref="BodyLength"/> characters of <see cref="Alphabet"/>.</summary>
    public const string Prefix = "BIND-";
    private const int BodyLength = 8;
    // No 0/O or 1/I, so a code read off a screen is typed back right.
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string KeyPrefix = "tg:bindcode:";
    private const string StartCommand = "/start";

    private readonly IDatabase _db;

    public RedisBindCodeStore(IConnectionMultiplexer redis)
    {
        _db = redis.GetDatabase();
    }

    public async Task<(string Code, DateTime ExpiresAt)> IssueAsync(
        string userId, string tenantId, TimeSpan validity, CancellationToken ct = default)
    {
        var value = JsonSerializer.Serialize(new BindCodeRedemption(userId, tenantId));
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var code = Prefix + RandomNumberGenerator.GetString(Alphabet, BodyLength);
            var expiresAt = DateTime.UtcNow + validity;
            // NX: a freshly drawn code never overwrites a live one.
            if (await _db.StringSetAsync(KeyPrefix + code, value, validity, When.NotExists))
                return (code, expiresAt);
        }
    }

    public async Task<BindCodeRedemption?> RedeemAsync(string code, CancellationToken ct = default)
    {
        var normalized = Normalize(code);
        if (!IsCode(normalized)) return null;
        var value = await _db.StringGetDeleteAsync(KeyPrefix + normalized);
        if (value.IsNullOrEmpty) return null;
        try
        {
            return JsonSerializer.Deserialize<BindCodeRedemption>((string)value!);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a message has the shape of a bind code — typed as sent, or as the
    /// <c>/start CODE</c> a <c>t.me/bot?start=CODE</c> link delivers. Shape only, not proof
    /// that such a code was issued.
    /// </summary>
    public static bool LooksLikeBindCode(string? text) => IsCode(Normalize(text));

    private static string Normalize(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        if (t.StartsWith(StartCommand + " ", StringComparison.OrdinalIgnoreCase))
            t = t[StartCommand.Length..].Trim();
        return t.ToUpperInvariant();
    }

    private static bool IsCode(string s)
        => s.Length == Prefix.Length + BodyLength
           && s.StartsWith(Prefix, StringComparison.Ordinal)
           && s.AsSpan(Prefix.Length).IndexOfAnyExcept(Alphabet) < 0;
}
