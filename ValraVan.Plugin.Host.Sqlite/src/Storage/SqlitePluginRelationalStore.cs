using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// SQLite implementation of <see cref="IPluginRelationalStore"/>. Connections
/// point at the plugin's dedicated database file; ATTACH is disabled on every
/// opened connection.
///
/// Plugin key + tenant are encoded in the file path itself — the
/// connection-factory only ever sees this pre-built connection string
/// and the file lives in the plugin folder.
/// </summary>
internal sealed class SqlitePluginRelationalStore : IPluginRelationalStore
{
    private readonly string _connectionString;

    /// <summary>
    /// Internal — created via <see cref="SqlitePluginRelationalStoreFactory"/>,
    /// which validates the plugin key and tenant id.
    /// </summary>
    internal SqlitePluginRelationalStore(string connectionString, string schemaName)
    {
        // Both values are fixed for the store's lifetime; the factory passes in an already-built
        // connection string and schema name.
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        SchemaName = schemaName ?? throw new ArgumentNullException(nameof(schemaName));
    }

    /// <inheritdoc />
    public string SchemaName { get; }

    /// <inheritdoc />
    public PluginRelationalProvider Provider => PluginRelationalProvider.Sqlite;

    /// <inheritdoc />
    public DbConnection CreateConnection()
    {
        // Every call returns a new, unopened connection; the caller owns it and must dispose it.
        var connection = new SqliteConnection(_connectionString);
        // The handler runs on each transition to Open, including reopening after Close, so the
        // limit is set again on every native handle the connection gets.
        connection.StateChange += (sender, args) =>
        {
            if (args.CurrentState == ConnectionState.Open && sender is SqliteConnection opened)
            {
                // Allow no attached databases, so a plugin connection cannot
                // reach any database file other than its own.
                SQLitePCL.raw.sqlite3_limit(opened.Handle, 7 /* SQLITE_LIMIT_ATTACHED */, 0);
            }
        };

        // The limit is applied only once the caller opens the connection; before that the
        // connection has no native handle to restrict.
        return connection;
    }
}
