using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.SDK;
using ValraVan.Plugin.SqlExplorer.Dialects;

namespace ValraVan.Plugin.SqlExplorer;

/// <summary>
/// The open database connections, one per user and connection name (the name compared ignoring
/// case). A connection opens only under a name defined in <see cref="SqlExplorerOptions.Connections"/>
/// by the plugin or by that user;
/// connecting again under the same name replaces and closes the earlier connection.
/// </summary>
public sealed class ConnectionManager : IAsyncDisposable
{
    private readonly SqlExplorerOptions _options;
    private readonly ConcurrentDictionary<(string User, string Name), ActiveConnection> _active = new();

    public ConnectionManager(IOptions<SqlExplorerOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// Opens a connection through <paramref name="dialect"/> and keeps it for the user. Throws
    /// CONNECTION_NOT_FOUND for an undefined name; a driver failure to open propagates.
    /// </summary>
    public async Task<ActiveConnection> ConnectAsync(string userId, string connectionName, ISqlDialect dialect,
        string connectionString, int queryTimeoutSeconds, int maxRows, CancellationToken ct = default)
    {
        ConnectionDefinition? definition;
        lock (_options.Connections)
            definition = _options.Connections.FirstOrDefault(c =>
                string.Equals(c.Name, connectionName, StringComparison.OrdinalIgnoreCase) && c.IsVisibleTo(userId));
        if (definition is null)
            throw new PluginException($"Connection '{connectionName}' not defined.", "CONNECTION_NOT_FOUND");

        var connection = dialect.CreateConnection(connectionString);
        try
        {
            await connection.OpenAsync(ct);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }

        var active = new ActiveConnection(definition.Name, dialect, connection, queryTimeoutSeconds, maxRows);
        ActiveConnection? replaced = null;
        _active.AddOrUpdate(Key(userId, connectionName), active, (_, old) => { replaced = old; return active; });
        if (replaced is not null)
            await replaced.Connection.DisposeAsync();
        return active;
    }

    /// <summary>The user's open connection under that name, or null; counts as a use.</summary>
    public ActiveConnection? Get(string userId, string connectionName)
    {
        if (!_active.TryGetValue(Key(userId, connectionName), out var active))
            return null;
        active.MarkUsed();
        return active;
    }

    /// <summary>The user's open connections.</summary>
    public IReadOnlyList<ActiveConnection> ListForUser(string userId)
        => _active.Where(e => e.Key.User == userId).Select(e => e.Value).OrderBy(c => c.Name).ToList();

    /// <summary>Closes and forgets the connection; false when none was open.</summary>
    public async Task<bool> DisconnectAsync(string userId, string connectionName)
    {
        if (!_active.TryRemove(Key(userId, connectionName), out var active))
            return false;
        await active.Connection.DisposeAsync();
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var key in _active.Keys)
            if (_active.TryRemove(key, out var active))
                await active.Connection.DisposeAsync();
    }

    private static (string, string) Key(string userId, string connectionName)
        => (userId, connectionName.ToUpperInvariant());
}

/// <summary>
/// An open connection with the dialect that speaks to it, its limits and usage counters.
/// </summary>
public sealed class ActiveConnection
{
    private long _uses;

    public ActiveConnection(string name, ISqlDialect dialect, DbConnection connection, int queryTimeoutSeconds, int maxRows)
    {
        Name = name;
        Dialect = dialect;
        Connection = connection;
        QueryTimeoutSeconds = queryTimeoutSeconds;
        MaxRows = maxRows;
        ConnectedAt = LastUsedAt = DateTimeOffset.UtcNow;
    }

    public string Name { get; }
    public ISqlDialect Dialect { get; }
    public DbConnection Connection { get; }
    public int QueryTimeoutSeconds { get; }

    /// <summary>Row cap for this connection; 0 or less means no cap.</summary>
    public int MaxRows { get; }
    public DateTimeOffset ConnectedAt { get; }
    public DateTimeOffset LastUsedAt { get; private set; }
    public long Uses => Interlocked.Read(ref _uses);

    internal void MarkUsed()
    {
        Interlocked.Increment(ref _uses);
        LastUsedAt = DateTimeOffset.UtcNow;
    }
}
