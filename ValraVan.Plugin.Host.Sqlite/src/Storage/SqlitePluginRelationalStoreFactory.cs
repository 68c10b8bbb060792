using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using ValraVan.Storage.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// SQLite plugin-relational-storage factory. <see cref="IConfiguration"/> is the
/// source of the host database pattern (<c>ConnectionStrings:Sqlite</c>);
/// per-plugin databases live NEXT to the host database in a dedicated
/// <c>plugins/</c> sub-directory.
///
/// Naming convention: <c>&lt;tenant_id&gt;.&lt;plugin_key&gt;.db</c>, both parts
/// normalized and validated before use.
/// </summary>
internal sealed class SqlitePluginRelationalStoreFactory : IPluginRelationalStoreFactory
{
    private readonly IConfiguration _configuration;

    private readonly ConcurrentDictionary<string, string> _connectionStrings =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Internal — created via <see cref="ValraVan.Plugin.Host.Sqlite.SqlitePluginRelationalStoreExtensions.AddSqlitePluginRelationalStore"/>.
    /// </summary>
    public SqlitePluginRelationalStoreFactory(IConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <inheritdoc />
    public IPluginRelationalStore Create(string pluginKey, string tenantId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        // Key and tenant are normalized and then checked against the same pattern before either
        // reaches the file name. This keeps separators and path characters out of the path built
        // below.
        string normalizedKey = PluginRelationalNaming.NormalizeKey(pluginKey);
        if (!PluginRelationalNaming.NormalizedKeyPattern().IsMatch(normalizedKey))
        {
            throw new InvalidOperationException(
                $"Plugin key '{pluginKey}' normalizes to an unsafe identifier '{normalizedKey}'.");
        }

        string normalizedTenant = PluginRelationalNaming.NormalizeKey(tenantId);
        if (!PluginRelationalNaming.NormalizedKeyPattern().IsMatch(normalizedTenant))
        {
            throw new InvalidOperationException(
                $"Tenant id '{tenantId}' normalizes to an unsafe identifier '{normalizedTenant}'.");
        }

        // The NUL separator keeps pairs distinct in the cache. For example, tenant "a" with key
        // "bc" and tenant "ab" with key "c" give different cache keys.
        string cacheKey = string.Create(
            CultureInfo.InvariantCulture,
            $"{normalizedTenant}\0{normalizedKey}");

        // The file path is resolved once per tenant and key pair. Later changes to
        // ConnectionStrings:Sqlite do not move a pair that is already cached.
        string connectionString = _connectionStrings.GetOrAdd(
            cacheKey,
            _ => BuildConnectionString(normalizedKey, normalizedTenant));

        // The schema name depends only on the plugin key, so every tenant of one plugin reports
        // the same schema name.
        string schemaName = PluginRelationalNaming.SchemaName(normalizedKey);
        return new SqlitePluginRelationalStore(connectionString, schemaName);
    }

    /// <summary>
    /// Throws when the host connection string or its Data Source is missing. Because the throw
    /// happens inside GetOrAdd, nothing is cached and the next Create tries again.
    /// </summary>
    private string BuildConnectionString(string normalizedKey, string normalizedTenant)
    {
        string? hostConnection = _configuration.GetConnectionString("Sqlite");
        if (string.IsNullOrWhiteSpace(hostConnection))
        {
            throw new InvalidOperationException(
                "ConnectionStrings:Sqlite is not configured — cannot build a plugin relational store.");
        }

        // SQLite is a file DB — extract the host's file path to anchor the
        // plugin DBs. Using SqliteConnectionStringBuilder to read
        // DataSource keeps any quoting / extra parameters (Mode=ReadWrite,
        // Pooling=False, …) from confusing the parse.
        SqliteConnectionStringBuilder builder = new(hostConnection);
        string? hostPath = builder.DataSource;
        if (string.IsNullOrWhiteSpace(hostPath))
        {
            throw new InvalidOperationException(
                "ConnectionStrings:Sqlite has no Data Source — cannot place the plugin's database.");
        }

        // A relative Data Source resolves against the current working directory. For example,
        // "app.db" run from /srv gives /srv/plugins.
        string dataDirectory = Path.GetDirectoryName(Path.GetFullPath(hostPath)) ?? ".";
        string pluginDirectory = Path.Combine(dataDirectory, "plugins");
        // CreateDirectory does nothing if the folder already exists, so this is safe to run on
        // every cache miss.
        Directory.CreateDirectory(pluginDirectory);

        // Restrict the plugins directory to its owning user where Unix file
        // modes apply; on Windows the directory keeps its inherited ACLs.
        if (!OperatingSystem.IsWindows())
        {
            // The mode is reapplied even when the directory already exists, so it resets
            // permissions that were widened by hand.
            File.SetUnixFileMode(
                pluginDirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // The tenant comes first so that the mover can find all of one tenant's files by the
        // prefix "<tenant>.".
        string dbFileName = $"{normalizedTenant}.{normalizedKey}.db";
        string dbPath = Path.Combine(pluginDirectory, dbFileName);

        // None of the host's other connection-string options are copied over. ReadWriteCreate
        // creates the file on first open.
        SqliteConnectionStringBuilder pluginBuilder = new()
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
        };

        return pluginBuilder.ToString();
    }
}
