/*
 * Keeps plugin on/off flags and records about disabled plugins in two Redis string keys, each
 * holding one JSON document. Every write reads the document, changes it in memory and writes it
 * back whole. Only disabled plugins are kept in the state map: enabling a plugin removes its
 * entry, so a plugin with no entry counts as enabled. The disabled-info list is matched by plugin
 * name without regard to case, and each public call takes its own database handle from the shared
 * multiplexer.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Interfaces;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Preferences;

public class RedisPluginStateService : IPluginStateService
{
    private readonly IConnectionMultiplexer _redis;
    private readonly ILogger<RedisPluginStateService> _logger;

    /// <summary>
    /// Holds a JSON object mapping plugin name to false; SetStateAsync never writes true, so the
    /// object lists disabled plugins only.
    /// </summary>
    private const string StateKey = "system:plugins:state";
    /// <summary>
    /// Holds a JSON array of DisabledPluginInfo, with at most one entry per name when written
    /// through SaveDisabledPluginInfoAsync.
    /// </summary>
    private const string DisabledInfoKey = "system:plugins:disabled-info";

    public RedisPluginStateService(IConnectionMultiplexer redis, ILogger<RedisPluginStateService> logger)
    {
        _redis = redis;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<string, bool>> GetAllStatesAsync(CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var json = await db.StringGetAsync(StateKey);
        // A missing key reads as an empty map, so every plugin is enabled until one is switched
        // off.
        if (json.IsNullOrEmpty)
            return new Dictionary<string, bool>();

        // A stored JSON literal null deserializes to null, and the fallback turns it into an empty
        // map; a dictionary read from JSON uses the serializer's default, case-sensitive key
        // comparison.
        return JsonSerializer.Deserialize<Dictionary<string, bool>>((string)json!, SafeJson.CamelCase)
               ?? new Dictionary<string, bool>();
    }

    public async Task<bool> IsEnabledAsync(string pluginName, CancellationToken ct = default)
    {
        var states = await GetAllStatesAsync(ct);
        // A missing entry means enabled, and a stored value is returned as is: with "x" absent the
        // result is true, and with "x": false it is false.
        return !states.TryGetValue(pluginName, out var enabled) || enabled;
    }

    public async Task SetStateAsync(string pluginName, bool enabled, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        // Goes through the private helper so the map can be changed before the whole document is
        // rewritten.
        var states = await GetAllStatesAsMutableAsync(db);

        // Enabling deletes the entry instead of storing true: the map {"a":false} becomes {} after
        // SetStateAsync("a", true); removing an absent name changes nothing, but the document is
        // still rewritten.
        if (enabled)
        {
            states.Remove(pluginName);
        }
        else
        {
            states[pluginName] = false;
        }

        var json = JsonSerializer.Serialize(states, SafeJson.CamelCase);
        await db.StringSetAsync(StateKey, json);

        _logger.LogInformation("Plugin {Plugin} state set to {State}", pluginName, enabled ? "enabled" : "disabled");
    }

    public async Task SaveDisabledPluginInfoAsync(DisabledPluginInfo info, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var infos = await GetDisabledPluginInfosAsMutableAsync(db);

        // Drops any earlier record with the same name, ignoring case, so disabling a plugin again
        // replaces its record, and the new record goes to the end of the list.
        infos.RemoveAll(i => string.Equals(i.Name, info.Name, System.StringComparison.OrdinalIgnoreCase));
        infos.Add(info);

        var json = JsonSerializer.Serialize(infos, SafeJson.CamelCase);
        await db.StringSetAsync(DisabledInfoKey, json);
    }

    public async Task RemoveDisabledPluginInfoAsync(string pluginName, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var infos = await GetDisabledPluginInfosAsMutableAsync(db);

        var removed = infos.RemoveAll(i => string.Equals(i.Name, pluginName, System.StringComparison.OrdinalIgnoreCase));
        // Rewrites the key only when something was removed, so removing an unknown name costs one
        // read and no write.
        if (removed > 0)
        {
            var json = JsonSerializer.Serialize(infos, SafeJson.CamelCase);
            await db.StringSetAsync(DisabledInfoKey, json);
        }
    }

    public async Task<IReadOnlyList<DisabledPluginInfo>> GetDisabledPluginInfosAsync(CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        // Returns a list freshly deserialized from Redis; changes a caller makes to it are not
        // saved.
        return await GetDisabledPluginInfosAsMutableAsync(db);
    }

    private static async Task<Dictionary<string, bool>> GetAllStatesAsMutableAsync(IDatabase db)
    {
        var json = await db.StringGetAsync(StateKey);
        if (json.IsNullOrEmpty)
            return new(System.StringComparer.OrdinalIgnoreCase);

        return JsonSerializer.Deserialize<Dictionary<string, bool>>((string)json!, SafeJson.CamelCase)
               ?? new(System.StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<List<DisabledPluginInfo>> GetDisabledPluginInfosAsMutableAsync(IDatabase db)
    {
        var json = await db.StringGetAsync(DisabledInfoKey);
        if (json.IsNullOrEmpty)
            return new();

        return JsonSerializer.Deserialize<List<DisabledPluginInfo>>((string)json!, SafeJson.CamelCase) ?? new();
    }
}
