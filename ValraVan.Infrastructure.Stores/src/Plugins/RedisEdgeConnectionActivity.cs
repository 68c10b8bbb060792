/*
 * Records, reads and clears per-user activation markers for edge connections in Redis, one string
 * key per tenant, user and lower-cased connection name. MarkActive writes a JSON payload holding a
 * start time and a database list under a 30-day expiry, MarkInactive deletes the key, and
 * GetActivation deserializes it back. IsActive is only a non-null check on that read. Every Redis
 * or JSON error is caught and logged as a warning, so writes and deletes fail silently and reads
 * return null.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Plugins;

/// <summary>
/// Redis-backed activation marker for per-user edge (local/attached) SQL
/// connections. Key = <c>edge-activity:{tenant}:{user}:{connection}</c> holding
/// the <see cref="EdgeActivation"/> (Since + Databases) payload, with a long
/// safety TTL so an orphaned "attached" flag (operator never detaches)
/// self-heals instead of staying set forever. Redis failures are logged and
/// the connection is then reported as inactive.
/// </summary>
public sealed class RedisEdgeConnectionActivity : IEdgeConnectionActivity
{
    /// <summary>
    /// Each MarkActive call resets this expiry, so a marker disappears 30 days after its last write
    /// unless it is deleted earlier.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(30);

    private readonly IConnectionMultiplexer _redis;
    private readonly ILogger<RedisEdgeConnectionActivity> _logger;

    public RedisEdgeConnectionActivity(IConnectionMultiplexer redis, ILogger<RedisEdgeConnectionActivity> logger)
    {
        _redis = redis;
        _logger = logger;
    }

    /// <summary>
    /// Only the connection name is lower-cased, so names differing by case share one marker; tenant
    /// and user ids are used as given.
    /// </summary>
    private static string Key(ScopeContext scope, string connection) =>
        $"edge-activity:{scope.TenantId}:{scope.UserId}:{connection.ToLowerInvariant()}";

    public void MarkActive(ScopeContext scope, string connection, DateTimeOffset since, IReadOnlyList<string> databases)
    {
        // Blank connection names are ignored without logging; MarkInactive and GetActivation have
        // no such guard.
        if (string.IsNullOrWhiteSpace(connection)) return;
        try
        {
            // A null database list is stored as an empty array.
            var payload = new Payload(since, databases ?? Array.Empty<string>());
            _redis.GetDatabase().StringSet(Key(scope, connection),
                JsonSerializer.Serialize(payload, SharedKernel.SafeJson.CamelCase), Ttl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Edge-activity write failed for {Connection}", connection);
        }
    }

    public void MarkInactive(ScopeContext scope, string connection)
    {
        try { _redis.GetDatabase().KeyDelete(Key(scope, connection)); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Edge-activity delete failed for {Connection}", connection);
        }
    }

    public bool IsActive(ScopeContext scope, string connection)
        => GetActivation(scope, connection) is not null;

    public EdgeActivation? GetActivation(ScopeContext scope, string connection)
    {
        try
        {
            var val = _redis.GetDatabase().StringGet(Key(scope, connection));
            if (val.IsNullOrEmpty) return null;
            var p = JsonSerializer.Deserialize<Payload>((string)val!, SharedKernel.SafeJson.CamelCase);
            return p is null ? null : new EdgeActivation(p.Since, p.Databases);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Edge-activity read failed for {Connection}", connection);
            return null;
        }
    }

    private sealed record Payload(DateTimeOffset Since, IReadOnlyList<string> Databases);
}
