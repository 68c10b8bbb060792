using System.Globalization;
using System.Runtime.CompilerServices;
using ValraVan.Identity.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Unified Telegram binding store: Keycloak is the single source of truth, Redis is
/// the query cache and index. There is no parallel in-process dictionary that can
/// drift; every write goes through Keycloak first, then maintains the index.
/// This preserves the multi-replica guarantee while adding fast reverse lookup and
/// efficient tenant streaming.
///
/// <para>Redis index keys (TTL-free):</para>
/// <list type="bullet">
///   <item><c>tg:chat:byid:{chatId}</c> — value <c>{userId}|{tenantId}</c> (reverse index).</item>
///   <item><c>tg:user:byid:{tenantId}:{userId}</c> — value <c>{chatId}|{username}</c> (forward cache).</item>
/// </list>
/// <para><b>Miss-resiliency</b>:</para>
/// <list type="number">
///   <item>
///     <term>Forward miss</term>
///     <description>
///     The binding is read from Keycloak. When Keycloak holds no chat id, the
///     tenant's reverse index is walked and a matching entry is written back to
///     the forward key.
///     </description>
///   </item>
///   <item>
///     <term>Reverse miss</term>
///     <description>
///     <see cref="GetByChatAsync"/> falls back to a Keycloak
///     <c>GetUserIdByAttributeAsync</c> search by <c>telegram_chat_id</c> when the
///     reverse key is empty; the discovered binding is then written back to the
///     reverse key so subsequent calls are O(1).
///     </description>
///   </item>
///   <item>
///     <term>Malformed Redis value (forward or reverse)</term>
///     <description>
///     Malformed entries are treated identically to a miss and re-resolved from Keycloak.
///     </description>
///   </item>
/// </list>
/// </summary>
internal sealed class KeycloakTelegramBindingStore : ITelegramBindingStore
{
    private const string ChatIdAttr = "telegram_chat_id";
    private const string UsernameAttr = "telegram_username";
    private const string TenantIdAttr = "telegram_tenant_id";

    private const string ReverseIndexPrefix = "tg:chat:byid:";
    private const string ForwardIndexPrefix = "tg:user:byid:";

    private readonly IKeycloakAdminClient _admin;
    private readonly IConnectionMultiplexer _redisConn;
    private readonly IDatabase _redis;
    private readonly ILogger<KeycloakTelegramBindingStore> _logger;

    public KeycloakTelegramBindingStore(IKeycloakAdminClient admin, IConnectionMultiplexer redis, ILogger<KeycloakTelegramBindingStore> logger)
    {
        _admin = admin;
        _redisConn = redis;
        // The database is chosen once. The scan passes its number to KeysAsync so that both
        // address the same keyspace.
        _redis = redis.GetDatabase();
        _logger = logger;
    }

    public async Task SaveAsync(TelegramBinding binding, CancellationToken ct = default)
    {
        // Invariant culture keeps the chat id round-trippable, including negative ids such as
        // "-100123", with the TryParse calls below.
        var chatIdStr = binding.ChatId.ToString(CultureInfo.InvariantCulture);

        // The previous binding is read so that its index entries can be dropped when it moves.
        var previousChatIdAttr = await _admin.GetUserAttributeAsync(binding.UserId, ChatIdAttr, ct);
        var previousTenant = await _admin.GetUserAttributeAsync(binding.UserId, TenantIdAttr, ct);

        // Write Keycloak first (authoritative)
        await _admin.SetUserAttributeAsync(binding.UserId, ChatIdAttr, chatIdStr, ct);
        await _admin.SetUserAttributeAsync(binding.UserId, TenantIdAttr, binding.TenantId, ct);
        // An empty username is not written, so any earlier Keycloak username stays. The forward
        // value still records it as empty after the '|'.
        if (!string.IsNullOrEmpty(binding.Username))
        {
            await _admin.SetUserAttributeAsync(binding.UserId, UsernameAttr, binding.Username, ct);
        }

        // Drop index entries of the previous binding when the chat or tenant changed
        if (long.TryParse(previousChatIdAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var previousChatId)
            && previousChatId != binding.ChatId)
        {
            await _redis.KeyDeleteAsync(ReverseKey(previousChatId));
        }
        if (previousTenant is not null && !string.Equals(previousTenant, binding.TenantId, StringComparison.Ordinal))
        {
            await _redis.KeyDeleteAsync(ForwardKey(binding.UserId, previousTenant));
        }

        // Maintain Redis query index (reverse + forward)
        await _redis.StringSetAsync(ReverseKey(binding.ChatId), $"{binding.UserId}|{binding.TenantId}");
        await _redis.StringSetAsync(ForwardKey(binding.UserId, binding.TenantId), $"{chatIdStr}|{binding.Username}");

        _logger.LogInformation(
            "Bound Telegram chat {ChatId} (@{Username}) to user {UserId} in tenant {TenantId} (Keycloak + Redis index)",
            binding.ChatId, binding.Username, binding.UserId, binding.TenantId);
    }

    public async Task<TelegramBinding?> GetAsync(string userId, string tenantId, CancellationToken ct = default)
    {
        // Try Redis forward index first (fast query cache)
        var cached = await _redis.StringGetAsync(ForwardKey(userId, tenantId));
        if (!cached.IsNullOrEmpty)
        {
            // The split happens at the first '|' only, so a username containing '|' survives
            // intact. For example, "12345|ann|x" gives chat id 12345 and username "ann|x".
            var parts = ((string)cached!).Split('|', 2);
            if (parts.Length == 2 && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var chatId))
            {
                return new TelegramBinding
                {
                    UserId = userId,
                    TenantId = tenantId,
                    ChatId = chatId,
                    Username = parts[1],
                    BoundAt = DateTime.UtcNow,
                };
            }
        }

        // Authoritative fallback: read from Keycloak
        var chatIdAttr = await _admin.GetUserAttributeAsync(userId, ChatIdAttr, ct);
        // An empty or missing Keycloak chat id triggers a scan of every reverse key. This is
        // proportional to the size of the index, not the size of the tenant.
        if (string.IsNullOrEmpty(chatIdAttr))
        {
            // Keycloak has no chat id: look for the user in the tenant's reverse
            // index and self-heal the forward key from the matching entry.
            await foreach (var candidate in GetByTenantAsync(tenantId, ct).ConfigureAwait(false))
            {
                if (!string.Equals(candidate.UserId, userId, StringComparison.Ordinal))
                    continue;

                await _redis.StringSetAsync(
                    ForwardKey(userId, tenantId),
                    candidate.ChatId.ToString(CultureInfo.InvariantCulture) + "|" + candidate.Username);
                _logger.LogInformation(
                    "Telegram binding for user {UserId} self-healed into the forward index from the reverse index",
                    userId);
                return candidate;
            }
            return null;
        }

        // A non-numeric attribute returns null straight away, and the reverse index is not
        // consulted.
        if (!long.TryParse(chatIdAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var chatIdFromAttr))
        {
            _logger.LogWarning("Keycloak {Attr} for user {UserId} is not a valid long: {Raw}", ChatIdAttr, userId, chatIdAttr);
            return null;
        }

        var username = await _admin.GetUserAttributeAsync(userId, UsernameAttr, ct) ?? string.Empty;
        var resolvedTenant = await _admin.GetUserAttributeAsync(userId, TenantIdAttr, ct);
        if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(resolvedTenant)
            && !string.Equals(resolvedTenant, tenantId, StringComparison.Ordinal))
        {
            return null;
        }

        var resolved = new TelegramBinding
        {
            UserId = userId,
            TenantId = string.IsNullOrEmpty(tenantId) ? (resolvedTenant ?? string.Empty) : tenantId,
            ChatId = chatIdFromAttr,
            Username = username,
            BoundAt = DateTime.UtcNow,
        };

        // Unlike the reverse-index fallback, this Keycloak hit does not write the forward key
        // back, so later calls read Keycloak again.
        return resolved;
    }

    public async Task<TelegramBinding?> GetByChatAsync(long chatId, CancellationToken ct = default)
    {
        // Reverse index query first (fast path)
        var mapping = await _redis.StringGetAsync(ReverseKey(chatId));
        if (!mapping.IsNullOrEmpty)
        {
            // The split happens at the first '|' only, so a user id containing '|' would shift the
            // rest into the tenant. Entries with no '|' fall through to the Keycloak search.
            var parts = ((string)mapping!).Split('|', 2);
            if (parts.Length == 2)
            {
                return new TelegramBinding
                {
                    UserId = parts[0],
                    TenantId = parts[1],
                    ChatId = chatId,
                    Username = string.Empty,
                    BoundAt = DateTime.UtcNow,
                };
            }
        }

        // Fallback to Keycloak attribute query. Used when the reverse index is
        // cold (process restart, Keycloak-only environment, Redis evicted the
        // entry) — the hit MUST also re-populate the reverse key so the next
        // call goes through Redis again.
        var chatIdStr = chatId.ToString(CultureInfo.InvariantCulture);
        var userId = await _admin.GetUserIdByAttributeAsync(ChatIdAttr, chatIdStr, ct);
        if (userId is null)
        {
            _logger.LogDebug("GetByChatAsync({ChatId}): not found in Redis index nor Keycloak attribute search", chatId);
            return null;
        }

        // An empty tenant makes GetAsync take the tenant from the Keycloak attribute. The forward
        // lookup then probes the key "tg:user:byid::{userId}", which has an empty tenant segment.
        var binding = await GetAsync(userId, tenantId: string.Empty, ct);
        if (binding is not null)
        {
            // The reverse key is written back only on a hit, so a chat id that is unknown
            // everywhere costs one Keycloak search on every call.
            await _redis.StringSetAsync(ReverseKey(chatId), $"{binding.UserId}|{binding.TenantId}");
        }
        return binding;
    }

    public IAsyncEnumerable<TelegramBinding> GetAllAsync(CancellationToken ct = default) => WalkReverseIndexAsync(null, ct);

    public IAsyncEnumerable<TelegramBinding> GetByTenantAsync(string tenantId, CancellationToken ct = default) => WalkReverseIndexAsync(tenantId, ct);

    private async IAsyncEnumerable<TelegramBinding> WalkReverseIndexAsync(string? tenantFilter, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var endpoints = _redisConn.GetEndPoints();
        if (endpoints.Length == 0)
            yield break;

        // Only the first endpoint is scanned. Keys living on any other endpoint are not listed.
        var server = _redisConn.GetServer(endpoints[0]);
        await foreach (var key in server.KeysAsync(_redis.Database, $"{ReverseIndexPrefix}*", pageSize: 100).WithCancellation(ct))
        {
            var value = await _redis.StringGetAsync(key);
            if (value.IsNullOrEmpty) continue;
            var parts = ((string)value!).Split('|', 2);
            if (parts.Length != 2) continue;
            if (tenantFilter is not null && !string.Equals(parts[1], tenantFilter, StringComparison.Ordinal)) continue;
            // The chat id comes from the key suffix after "tg:chat:byid:", not from the value. A
            // suffix that does not parse as a long skips the entry.
            if (!long.TryParse(key.ToString()[ReverseIndexPrefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var chatId)) continue;
            // Reverse entries hold no username, so bindings streamed from here always have an
            // empty Username.
            yield return new TelegramBinding { UserId = parts[0], TenantId = parts[1], ChatId = chatId, Username = string.Empty, BoundAt = DateTime.UtcNow };
        }
    }

    public async Task RemoveAsync(string userId, string tenantId, CancellationToken ct = default)
    {
        // The binding is read before the forward key is deleted, because its chat id is needed to
        // find the reverse key. If the binding cannot be found, the reverse entry is left in
        // place.
        var existing = await GetAsync(userId, tenantId, ct);
        if (existing is not null)
        {
            await _redis.KeyDeleteAsync(ReverseKey(existing.ChatId));
        }

        await _redis.KeyDeleteAsync(ForwardKey(userId, tenantId));

        // The attributes are blanked rather than deleted. Later reads treat an empty chat id the
        // same as no binding.
        await _admin.SetUserAttributeAsync(userId, ChatIdAttr, string.Empty, ct);
        await _admin.SetUserAttributeAsync(userId, UsernameAttr, string.Empty, ct);
        await _admin.SetUserAttributeAsync(userId, TenantIdAttr, string.Empty, ct);

        _logger.LogInformation("Unbound Telegram chat for user {UserId} (Keycloak + Redis index cleared)", userId);
    }

    private static string ReverseKey(long chatId) => ReverseIndexPrefix + chatId.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The tenant comes before the user, so both parts must be supplied exactly as they were at
    /// save time for the key to match.
    /// </summary>
    private static string ForwardKey(string userId, string tenantId) => $"{ForwardIndexPrefix}{tenantId}:{userId}";
}
