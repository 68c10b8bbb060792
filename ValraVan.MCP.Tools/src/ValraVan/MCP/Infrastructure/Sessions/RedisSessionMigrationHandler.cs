using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using StackExchange.Redis;

namespace ValraVan.MCP.Infrastructure.Sessions;

/// <summary>
/// Keeps each MCP session's initialize handshake in Redis, with the signed-in user that opened it,
/// so another server instance can take the session over for that same user.
/// </summary>
public sealed class RedisSessionMigrationHandler : ISessionMigrationHandler, IDisposable
{
    private readonly McpRedisSessionStoreOptions _options;
    private readonly Lazy<Task<ConnectionMultiplexer>> _connection;

    public RedisSessionMigrationHandler(IOptions<McpRedisSessionStoreOptions> options)
    {
        _options = options.Value;
        // Connected on first use, so a host starts even while Redis is still coming up.
        _connection = new(() => ConnectionMultiplexer.ConnectAsync(_options.Configuration));
    }

    /// <inheritdoc />
    public async ValueTask OnSessionInitializedAsync(
        HttpContext context, string sessionId, InitializeRequestParams initializeParams, CancellationToken cancellationToken)
    {
        var entry = new SessionEntry(OwnerOf(context.User), initializeParams);
        var db = (await _connection.Value.ConfigureAwait(false)).GetDatabase();
        await db.StringSetAsync(_options.KeyPrefix + sessionId, JsonSerializer.Serialize(entry), _options.DefaultTtl)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<InitializeRequestParams?> AllowSessionMigrationAsync(
        HttpContext context, string sessionId, CancellationToken cancellationToken)
    {
        var db = (await _connection.Value.ConfigureAwait(false)).GetDatabase();
        var raw = await db.StringGetAsync(_options.KeyPrefix + sessionId).ConfigureAwait(false);
        if (raw.IsNullOrEmpty) return null;

        var entry = JsonSerializer.Deserialize<SessionEntry>(raw.ToString());
        // Only the user who opened the session may continue it elsewhere.
        if (entry is null || !string.Equals(entry.Owner, OwnerOf(context.User), StringComparison.Ordinal))
            return null;
        return entry.Params;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_connection.IsValueCreated && _connection.Value.IsCompletedSuccessfully)
            _connection.Value.Result.Dispose();
    }

    private static string? OwnerOf(ClaimsPrincipal? user) =>
        user?.Identity?.IsAuthenticated == true
            ? user.FindFirst("sub")?.Value ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value
            : null;

    private sealed record SessionEntry(string? Owner, InitializeRequestParams Params);
}
