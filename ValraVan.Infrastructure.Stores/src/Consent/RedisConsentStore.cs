using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Consent;

/// <summary>
/// Redis-backed <see cref="IConsentStore"/> with per-user and per-tenant consent rules.
/// Rules can be cleared per user via <see cref="RemoveRuleAsync(string?, string?, PluginOperation?, string, string, CancellationToken)"/>.
/// </summary>
public sealed class RedisConsentStore : IConsentStore
{
    private readonly IConnectionMultiplexer _redis;
    private readonly ILogger<RedisConsentStore> _logger;

    // Globals (admin / UI flows without a specific user/tenant) are stored under a sentinel slot
    // so the existing IConsentStore surface (userId/tenantId optional) keeps working unchanged.
    private const string GlobalUserId = "__global__";
    private const string GlobalTenantId = "__global__";

    // Wildcard plugin slot: a single rule stored under this sentinel plugin name is read
    // alongside the rules of every named plugin.
    private const string WildcardPlugin = "__all__";

    /// <summary>
    /// Random per instance. It lets a process tell its own pub/sub messages from those of other
    /// processes.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");

    // Distributed invalidation channel: every mutation publishes here so other processes
    // can drop their cached rules for the affected plugin.
    internal const string RulesChangedChannel = "consent:rules-changed";

    private sealed record RulesChangedMessage
    {
        public string? Origin { get; init; }
        public string? Plugin { get; init; }
        public string? Tenant { get; init; }
        public string? Key { get; init; }
    }

    public event Action<string?>? RulesChanged;

    public RedisConsentStore(IConnectionMultiplexer redis, ILogger<RedisConsentStore> logger)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Cross-process invalidation fan-in. Fail-open: if pub/sub is unavailable the store keeps
        // working exactly as before (process-local invalidation); only cross-instance propagation
        // degrades.
        try
        {
            // The handler runs on the library's callback thread. RulesChanged subscribers are
            // therefore invoked from there as well as from the thread that made the change.
            _redis.GetSubscriber().Subscribe(RedisChannel.Literal(RulesChangedChannel), (_, payload) => OnRemoteRulesChanged(payload));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Consent rules-changed subscription unavailable; cross-process cache invalidation disabled for this instance (fail-open)");
        }
    }

    private void OnRemoteRulesChanged(RedisValue payload)
    {
        try
        {
            if (payload.IsNullOrEmpty) return;
            var msg = JsonSerializer.Deserialize<RulesChangedMessage>((string)payload!, s_jsonOpts);
            // Every instance receives its own publications too. Origin is compared with this
            // instance's id so local callers are not notified twice, once directly and once by the
            // echo.
            if (msg is null || string.Equals(msg.Origin, _instanceId, StringComparison.Ordinal)) return; // own echo
            RulesChanged?.Invoke(msg.Plugin);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to process consent rules-changed notification (ignored)");
        }
    }

    private void PublishRulesChanged(string? pluginName, string tenantId, string key)
    {
        try
        {
            var msg = new RulesChangedMessage { Origin = _instanceId, Plugin = pluginName, Tenant = tenantId, Key = key };
            var json = System.Text.Json.JsonSerializer.Serialize(msg, s_jsonOpts);
            _redis.GetSubscriber().Publish(RedisChannel.Literal(RulesChangedChannel), json, CommandFlags.FireAndForget);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish consent rules-changed notification (mutation unaffected, fail-open)");
        }
    }

    public Task<IReadOnlyList<ConsentRule>> GetRulesAsync(string? pluginName, CancellationToken ct = default)
        => GetRulesAsync(pluginName, GlobalUserId, GlobalTenantId, ct);

    public Task SetRuleAsync(ConsentRule rule, CancellationToken ct = default)
        => SetRuleAsync(rule, GlobalUserId, GlobalTenantId, ct);

    public Task<int> RemoveRuleAsync(string pluginName, string? capability, PluginOperation? operation, CancellationToken ct = default)
        => RemoveRuleAsync(pluginName, capability, operation, GlobalUserId, GlobalTenantId, ct);

    public Task<IReadOnlyList<ConsentRule>> ListAllAsync(CancellationToken ct = default)
        => ListAllAsync(GlobalUserId, GlobalTenantId, ct);

    public Task SetBulkAsync(IEnumerable<ConsentRule> rules, CancellationToken ct = default)
        => SetBulkAsync(rules, GlobalUserId, GlobalTenantId, ct);

    /// <summary>
    /// Returns the tenant rules for the plugin and the tenant's wildcard rules, followed by the
    /// user's rules for the plugin and the user's wildcard rules. Expired rules are left out.
    /// </summary>
    public async Task<IReadOnlyList<ConsentRule>> GetRulesAsync(string? pluginName, string userId, string tenantId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var result = new List<ConsentRule>();

        // A null plugin name has no named slot of its own, so only the wildcard slots are read.
        if (pluginName is not null)
        {
            var tenantKey = TenantKey(pluginName, tenantId);
            var tenantCeiling = await ReadRulesAsync(db, tenantKey);
            result.AddRange(tenantCeiling);
        }

        var wildcardTenantKey = TenantKey(WildcardPlugin, tenantId);
        var wildcardTenantRules = await ReadRulesAsync(db, wildcardTenantKey);
        result.AddRange(wildcardTenantRules);

        if (pluginName is not null)
        {
            var userKey = UserKey(pluginName, userId, tenantId);
            var userRules = await ReadRulesAsync(db, userKey);
            result.AddRange(userRules);
        }

        var wildcardUserKey = UserKey(WildcardPlugin, userId, tenantId);
        var wildcardUserRules = await ReadRulesAsync(db, wildcardUserKey);
        result.AddRange(wildcardUserRules);

        // Expired rules are filtered here as well as at write time, because a rule can expire
        // after it was stored and stays in the key until the next write to that key.
        return result.Where(r => !r.IsExpired).ToList();
    }

    /// <summary>
    /// Upsert a single rule. The rule key holds an array of ConsentRule entries.
    /// </summary>
    public async Task SetRuleAsync(ConsentRule rule, string userId, string tenantId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var pluginSlot = rule.PluginName ?? WildcardPlugin;
        var key = rule.Source == ConsentRuleSource.Tenant
            ? TenantKey(pluginSlot, tenantId)
            : UserKey(pluginSlot, userId, tenantId);

        // Read-modify-write with no transaction. Two concurrent writers to the same key can each
        // read the old list, and the later write drops the other's change.
        var existing = await ReadRulesAsMutableAsync(db, key);

        // Replace existing rule for same (plugin, capability, operation, source) or add new
        existing.RemoveAll(r =>
            string.Equals(r.PluginName, rule.PluginName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Capability, rule.Capability, StringComparison.OrdinalIgnoreCase)
            && r.Operation == rule.Operation
            && string.Equals(r.OperationString, rule.OperationString, StringComparison.OrdinalIgnoreCase)
            && r.Source == rule.Source);

        existing.Add(rule);

        await WriteRulesAsync(db, key, existing);
        _logger.LogInformation("Consent rule set for plugin={Plugin}, user={User}, tenant={Tenant}, level={Level}",
            rule.PluginName ?? "*", userId, tenantId, rule.Level);

        RulesChanged?.Invoke(rule.PluginName);
        // The local event fires before the publish. Publish is fire-and-forget, so remote
        // instances may refresh a little later, and they never hear of the change if pub/sub is
        // down.
        PublishRulesChanged(rule.PluginName, tenantId, key.ToString());
    }

    /// <summary>
    /// Remove every user rule that matches the (plugin, capability, operation) tuple. A null
    /// plugin targets the user's wildcard slot.
    /// </summary>
    public async Task<int> RemoveRuleAsync(string? pluginName, string? capability, PluginOperation? operation, string userId, string tenantId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var pluginSlot = pluginName ?? WildcardPlugin;
        var userKey = UserKey(pluginSlot, userId, tenantId);
        var existing = await ReadRulesAsMutableAsync(db, userKey);

        // The list of removed rules is taken before RemoveAll so each can be logged. Both
        // predicates must stay identical, or the log and the removal count will disagree.
        var removedRules = existing.Where(r =>
            string.Equals(r.PluginName, pluginName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Capability, capability, StringComparison.OrdinalIgnoreCase)
            && r.Operation == operation).ToList();

        var removed = existing.RemoveAll(r =>
            string.Equals(r.PluginName, pluginName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Capability, capability, StringComparison.OrdinalIgnoreCase)
            && r.Operation == operation);

        LogRemovedRules(removedRules, userKey, userId, tenantId);

        // Nothing is written when no rule matched. Expired rules in this key are then left in
        // place. Change notifications are still sent either way.
        if (removed > 0)
        {
            await WriteRulesAsync(db, userKey, existing);
        }

        // Notifies even when removed is 0. Listeners should treat an event as a hint to refresh,
        // not as proof that something changed.
        RulesChanged?.Invoke(pluginName);
        PublishRulesChanged(pluginName, tenantId, userKey.ToString());
        return removed;
    }

    public async Task<int> RemoveRuleAsync(string? pluginName, string? capability, PluginOperation? operation, string? operationString, ConsentRuleSource source, string userId, string tenantId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var pluginSlot = pluginName ?? WildcardPlugin;
        // Both null address the bare-default tier, the same key as the unscoped overloads.
        userId ??= GlobalUserId;
        tenantId ??= GlobalTenantId;
        // This overload can target tenant keys, unlike the one above, which only ever touches the
        // user key.
        var key = source == ConsentRuleSource.Tenant ? TenantKey(pluginSlot, tenantId) : UserKey(pluginSlot, userId, tenantId);
        var existing = await ReadRulesAsMutableAsync(db, key);

        var removedRules = existing.Where(r =>
            string.Equals(r.PluginName, pluginName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Capability, capability, StringComparison.OrdinalIgnoreCase)
            && r.Operation == operation
            && string.Equals(r.OperationString, operationString, StringComparison.OrdinalIgnoreCase)
            && r.Source == source).ToList();

        var removed = existing.RemoveAll(r =>
            string.Equals(r.PluginName, pluginName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Capability, capability, StringComparison.OrdinalIgnoreCase)
            && r.Operation == operation
            && string.Equals(r.OperationString, operationString, StringComparison.OrdinalIgnoreCase)
            && r.Source == source);

        LogRemovedRules(removedRules, key, userId, tenantId);

        if (removed > 0)
        {
            await WriteRulesAsync(db, key, existing);
        }

        RulesChanged?.Invoke(pluginName);
        PublishRulesChanged(pluginName, tenantId, key.ToString());
        return removed;
    }

    /// <summary>
    /// List all rules for a specific user (across all plugins).
    /// </summary>
    public async Task<IReadOnlyList<ConsentRule>> ListAllAsync(string userId, string tenantId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        // Keys are scanned only on the first endpoint. With several servers, such as a cluster,
        // keys held elsewhere are not listed.
        var server = GetServer();
        var result = new List<ConsentRule>();

        // Scan for all user-specific rule keys belonging to this user
        var userPattern = $"consent:rules:*:user:{Escape(tenantId)}:{Escape(userId)}";
        await foreach (var key in server.KeysAsync(pattern: userPattern, pageSize: 250))
        {
            var rules = await ReadRulesAsync(db, key);
            result.AddRange(rules);
        }

        // Scan for all tenant-level rules (any plugin) for this tenant
        var tenantPattern = $"consent:rules:*:tenant:{Escape(tenantId)}";
        await foreach (var key in server.KeysAsync(pattern: tenantPattern, pageSize: 250))
        {
            var rules = await ReadRulesAsync(db, key);
            result.AddRange(rules);
        }

        return result.Where(r => !r.IsExpired).ToList();
    }

    /// <summary>
    /// Set multiple rules at once (e.g. from admin UI batch operation).
    /// </summary>
    public async Task SetBulkAsync(IEnumerable<ConsentRule> rules, string userId, string tenantId, CancellationToken ct = default)
    {
        foreach (var rule in rules)
        {
            // Rules are saved one at a time, each with its own read, write and notification. A
            // failure part-way leaves the earlier rules saved.
            await SetRuleAsync(rule, userId, tenantId, ct);
        }
    }

    /// <summary>
    /// Replace the user rules for a plugin: rules that fail the keep predicate are removed
    /// (and logged like RemoveRuleAsync), the new rules are added, and the result is written back.
    /// </summary>
    public async Task ReplaceUserRulesAsync(string pluginName, string userId, string tenantId,
        Func<ConsentRule, bool> keepPredicate, IEnumerable<ConsentRule>? newRules = null,
        CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var key = UserKey(pluginName, userId, tenantId);

        var existing = await ReadRulesAsMutableAsync(db, key);

        // The predicate runs twice per rule, so it should be side-effect free and give the same
        // answer both times. New rules are appended without de-duplication against the kept ones.
        var keep = existing.Where(keepPredicate).ToList();
        var removed = existing.Where(r => !keepPredicate(r)).ToList();

        int addedCount = 0;
        if (newRules is not null)
        {
            var toAdd = newRules.ToList();
            addedCount = toAdd.Count;
            keep.AddRange(toAdd);
        }

        LogRemovedRules(removed, key, userId, tenantId);
        _logger.LogInformation(
            "Consent rules replaced on key={Key}: kept={Kept}, removed={Removed}, added={Added} (user={User}, tenant={Tenant})",
            key.ToString(), keep.Count - addedCount, removed.Count, addedCount, userId, tenantId);

        // Always writes, even with nothing removed or added. This is also where expired rules get
        // pruned, and the key is deleted when the result is empty.
        await WriteRulesAsync(db, key, keep);

        RulesChanged?.Invoke(pluginName);
        PublishRulesChanged(pluginName, tenantId, key.ToString());
    }

    // ========== Private ==========

    private static string UserKey(string pluginSlot, string userId, string tenantId)
    {
        // pluginSlot may be WildcardPlugin (sentinel "__all__") — see SetRuleAsync/RemoveRuleAsync.
        return $"consent:rules:{Escape(pluginSlot)}:user:{Escape(tenantId)}:{Escape(userId)}";
    }

    private static string TenantKey(string pluginSlot, string tenantId)
        => $"consent:rules:{Escape(pluginSlot)}:tenant:{Escape(tenantId)}";

    /// <summary>
    /// Escaping keeps ':' separators unambiguous between key segments, so "a:b" as a tenant cannot
    /// collide with tenant "a" and user "b".
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);

    private static readonly JsonSerializerOptions s_jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private static async Task<IReadOnlyList<ConsentRule>> ReadRulesAsync(IDatabase db, RedisKey key)
    {
        var json = await db.StringGetAsync(key);
        if (json.IsNullOrEmpty) return Array.Empty<ConsentRule>();

        try
        {
            var rules = JsonSerializer.Deserialize<List<ConsentRule>>((string)json!, s_jsonOpts);
            return rules ?? (IReadOnlyList<ConsentRule>)Array.Empty<ConsentRule>();
        }
        catch (JsonException)
        {
            return Array.Empty<ConsentRule>();
        }
    }

    private static async Task<List<ConsentRule>> ReadRulesAsMutableAsync(IDatabase db, RedisKey key)
    {
        var json = await db.StringGetAsync(key);
        if (json.IsNullOrEmpty) return new List<ConsentRule>();

        try
        {
            return JsonSerializer.Deserialize<List<ConsentRule>>((string)json!, s_jsonOpts) ?? new List<ConsentRule>();
        }
        catch (JsonException)
        {
            return new List<ConsentRule>();
        }
    }

    private void LogRemovedRules(IReadOnlyList<ConsentRule> removedRules, RedisKey key, string userId, string tenantId)
    {
        foreach (var rule in removedRules)
        {
            _logger.LogInformation(
                "Consent rule REMOVED from key={Key}: plugin={Plugin}, capability={Capability}, operation={Operation}, operationString={OperationString}, level={Level}, source={Source}, expiresAt={ExpiresAt} (user={User}, tenant={Tenant})",
                key.ToString(),
                rule.PluginName ?? "*",
                rule.Capability ?? "*",
                rule.Operation?.ToString() ?? "*",
                rule.OperationString ?? "*",
                rule.Level,
                rule.Source,
                rule.ExpiresAt?.ToString("O") ?? "never",
                userId,
                tenantId);
        }
    }

    private async Task WriteRulesAsync(IDatabase db, RedisKey key, List<ConsentRule> rules)
    {
        // Prune expired rules at write time so they do not linger in storage and keep
        // showing up in ListAllAsync.
        rules.RemoveAll(r => r.IsExpired);

        // An empty list deletes the key instead of storing "[]". Reads treat a missing key as no
        // rules, so the two cases look the same to callers.
        if (rules.Count == 0)
        {
            _logger.LogInformation("Consent rule key DELETED (last rule removed or expired): key={Key}", key.ToString());
            await db.KeyDeleteAsync(key);
            return;
        }

        var json = System.Text.Json.JsonSerializer.Serialize(rules, s_jsonOpts);
        await db.StringSetAsync(key, json);
    }

    private IServer GetServer()
    {
        var endpoints = _redis.GetEndPoints();
        return _redis.GetServer(endpoints[0]);
    }
}
