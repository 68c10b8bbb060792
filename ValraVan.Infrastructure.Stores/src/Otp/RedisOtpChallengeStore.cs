using System.Text.Json;
using ValraVan.Application.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Otp;

public sealed class RedisOtpChallengeStore : IOtpChallengeStore
{
    private readonly IDatabase _db;
    private readonly OtpCodeHasher _hasher;
    private const string Prefix = "otp:challenge:";

    public RedisOtpChallengeStore(IConnectionMultiplexer redis, OtpCodeHasher hasher)
    {
        _db = redis.GetDatabase();
        _hasher = hasher;
    }

    public async Task<string> CreateAsync(OtpChallenge challenge, CancellationToken ct = default)
    {
        // The TTL comes from the local UTC clock. An ExpiresAt already in the past still gets a
        // 60-second key, but the script's expiry check rejects it on first use.
        var ttl = challenge.ExpiresAt - DateTime.UtcNow;
        if (ttl <= TimeSpan.Zero) ttl = TimeSpan.FromSeconds(60);

        // CodeHash is stored as given; it has to come from the same hasher and challenge id, or it
        // can never match.
        var stored = new StoredChallenge
        {
            CodeHash = challenge.CodeHash,
            UserId = challenge.UserId,
            TenantId = challenge.TenantId,
            CorrelationId = challenge.CorrelationId,
            ExpiresAt = challenge.ExpiresAt,
            MaxAttempts = challenge.MaxAttempts,
            Attempts = 0,
            PluginName = challenge.PluginName,
            Operation = challenge.Operation
        };

        var json = JsonSerializer.Serialize(stored, s_json);
        // An existing challenge with the same id is overwritten, and its attempt count goes back
        // to zero.
        await _db.StringSetAsync(Prefix + challenge.ChallengeId, json, ttl);
        return challenge.ChallengeId;
    }

    /// <summary>
    /// Atomic verify-and-maybe-consume. A Redis Lua script bundles the whole
    /// decision + mutation for the key, so concurrent callers with the same
    /// code can neither undercount attempts nor observe an intermediate state.
    ///
    /// <para>The script uses cjson.decode/encode for the small
    /// JSON envelope. Status code semantics:
    /// <list type="bullet">
    ///   <item>0: miss / expired / attempts-exhausted / other error</item>
    ///   <item>1: code matched</item>
    /// </list>
    /// ARGV[1] = load-bearing candidate hash (<see cref="OtpCodeHasher"/>).
    /// ARGV[2] = now (unix-ms). ARGV[3] = challenge expiresAt (unix-ms,
    /// derived from the StoredChallenge JSON).</para>
    /// </summary>
    private const string VerifyScript = """
        local raw = redis.call('GET', KEYS[1])
        if not raw then
          return {0, 'Challenge not found or expired'}
        end
        local ok, stored = pcall(cjson.decode, raw)
        if not ok or type(stored) ~= 'table' then
          redis.call('DEL', KEYS[1])
          return {0, 'Challenge corrupted'}
        end
        local nowMs = tonumber(ARGV[2])
        local expiresMs = tonumber(ARGV[3])
        if not nowMs or not expiresMs then
          return {0, 'Invalid timestamp arg'}
        end
        if nowMs > expiresMs then
          redis.call('DEL', KEYS[1])
          return {0, 'Challenge expired'}
        end
        if stored.codeHash == ARGV[1] then
          redis.call('DEL', KEYS[1])
          return {1}
        end
        local attempts = (tonumber(stored.attempts) or 0) + 1
        local maxAttempts = tonumber(stored.maxAttempts) or 3
        if attempts >= maxAttempts then
          redis.call('DEL', KEYS[1])
          return {0, 'Too many attempts — challenge invalidated'}
        end
        stored.attempts = attempts
        local ttlMs = expiresMs - nowMs
        if ttlMs > 0 then
          redis.call('PSETEX', KEYS[1], ttlMs, cjson.encode(stored))
        end
        return {0, 'Invalid code'}
    """;

    public async Task<OtpVerifyResult> VerifyAsync(string challengeId, string code, CancellationToken ct = default)
    {
        var key = Prefix + challengeId;

        // Server computes "now" so callers can't manipulate the clock.
        // Lua receives milliseconds for symmetric storage / compare.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Fetch expiresAt alongside the envelope so the script doesn't have
        // to re-deserialize for the ttl math.
        var rawJson = await _db.StringGetAsync(key);
        if (rawJson.IsNullOrEmpty)
            return new OtpVerifyResult(false, "Challenge not found or expired", "", "", "");

        long expiresMs;
        StoredChallenge? stored;
        try
        {
            stored = JsonSerializer.Deserialize<StoredChallenge>((string)rawJson!, s_json);
            // ExpiresAt is read as UTC whatever its Kind. A null JSON body makes stored null,
            // throws NullReferenceException and escapes this catch.
            expiresMs = new DateTimeOffset(stored!.ExpiresAt, TimeSpan.Zero).ToUnixTimeMilliseconds();
        }
        catch (JsonException)
        {
            await _db.KeyDeleteAsync(key);
            return new OtpVerifyResult(false, "Challenge corrupted", "", "", "");
        }

        // Load-bearing hash — MUST match the hash the challenge was created
        // with, otherwise the script can never match.
        var candidateHash = _hasher.Hash(challengeId, code);

        // The GET above and this script are separate steps. If the key vanishes in between, the
        // script reports not-found and the values from the earlier read go unused.
        var result = await _db.ScriptEvaluateAsync(
            VerifyScript,
            keys: new RedisKey[] { key },
            values: new RedisValue[] { candidateHash, nowMs, expiresMs });

        // The script returns {1} on a match and {0, reason} on a miss; only status 1 counts as
        // success.
        long statusCode;
        string? error;
        try
        {
            if (result.IsNull) throw new InvalidOperationException("nil result");
            var arr = (RedisResult[])result!;
            if (arr.Length < 1) throw new InvalidOperationException("empty result");
            // Redis turns Lua numbers into integers, so casting to long is valid.
            statusCode = (long)arr[0];
            error = statusCode == 1 || arr.Length < 2
                ? null
                : (string?)arr[1];
        }
        catch (Exception)
        {
            // Unexpected result shape — treat as a hard mismatch and bail.
            // Better to fail closed than to risk a half-applied state.
            await _db.KeyDeleteAsync(key);
            return new OtpVerifyResult(false, "Challenge verification failed", "", "", "");
        }

        // The success fields come from the snapshot read before the script ran, and the script has
        // already deleted the key.
        if (statusCode == 1)
        {
            return new OtpVerifyResult(
                true,
                null,
                stored!.PluginName ?? string.Empty,
                stored.Operation ?? string.Empty,
                stored.CorrelationId ?? string.Empty);
        }

        return new OtpVerifyResult(false, error, "", "", "");
    }

    public async Task InvalidateAsync(string challengeId, CancellationToken ct = default) =>
        await _db.KeyDeleteAsync(Prefix + challengeId);

    private sealed record StoredChallenge
    {
        public required string CodeHash { get; init; }
        public required string UserId { get; init; }
        public required string TenantId { get; init; }
        public required string CorrelationId { get; init; }
        public required DateTime ExpiresAt { get; init; }
        /// <summary>
        /// If no maximum is stored, the script treats it as 3. With MaxAttempts 3, the third wrong
        /// code deletes the challenge, so only two wrong tries are survivable.
        /// </summary>
        public int MaxAttempts { get; init; }
        public int Attempts { get; init; }
        public string PluginName { get; init; } = string.Empty;
        public string Operation { get; init; } = string.Empty;
    }

    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}
