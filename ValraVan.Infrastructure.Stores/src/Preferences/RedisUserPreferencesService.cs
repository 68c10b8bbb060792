/*
 * Stores one JSON document of preferences per user in Redis, under a key built from the escaped
 * user id and with no expiry. GetAsync returns a new default UserPreferences when the key is
 * absent, and SaveAsync stamps the update time before overwriting the whole document.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Interfaces;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Preferences;

public class RedisUserPreferencesService : IUserPreferencesService
{
    private readonly IConnectionMultiplexer _redis;
    private readonly ILogger<RedisUserPreferencesService> _logger;

    private const string KeyPrefix = "user:preferences";

    public RedisUserPreferencesService(IConnectionMultiplexer redis, ILogger<RedisUserPreferencesService> logger)
    {
        _redis = redis;
        _logger = logger;
    }

    public async Task<UserPreferences> GetAsync(string userId, CancellationToken cancellationToken = default)
    {
        var db = _redis.GetDatabase();
        // Uri.EscapeDataString percent-encodes reserved characters, so a user id such as a:b
        // becomes a%3Ab and cannot add colon-separated segments to the key; SaveAsync builds the
        // key the same way.
        var key = $"user:preferences:{Uri.EscapeDataString(userId)}";

        var json = await db.StringGetAsync(key);
        if (json.IsNullOrEmpty)
        {
            _logger.LogDebug("No preferences found for user {UserId}, returning defaults", userId);
            return new UserPreferences();
        }

        // A stored JSON null also falls back to defaults.
        return JsonSerializer.Deserialize<UserPreferences>((string)json!, SafeJson.CamelCase) ?? new();
    }

    public async Task SaveAsync(string userId, UserPreferences preferences, CancellationToken cancellationToken = default)
    {
        // Sets UpdatedAt on the caller's own object before serializing, so the caller sees the new
        // timestamp too.
        preferences.UpdatedAt = DateTime.UtcNow;

        var db = _redis.GetDatabase();
        var key = $"user:preferences:{Uri.EscapeDataString(userId)}";
        var serialized = JsonSerializer.Serialize(preferences, SafeJson.CamelCase);

        await db.StringSetAsync(key, serialized);
        _logger.LogInformation("Saved preferences for user {UserId}", userId);
    }
}
