/*
 * Builds relational stores for a tenant and plugin that connect as the plugin's own Postgres role.
 * Create validates the normalized key and then gets or builds a cached NpgsqlDataSource. That
 * source takes host, port and database from ConnectionStrings:Postgres and the role password from
 * the secret provider, so provisioning must have stored the password first. Each store wraps the
 * shared data source together with the schema name, and Dispose disposes every cached data source.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using ValraVan.Configuration.Abstractions;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// Creates a per-plugin <see cref="IPluginRelationalStore"/> for a (tenant, plugin). A per-tenant+plugin
/// <see cref="NpgsqlDataSource"/> is cached and reused; the plugin's DB password is fetched from the
/// secret provider when the data source is first built.
/// </summary>
internal sealed class PluginRelationalStoreFactoryImpl : IPluginRelationalStoreFactory, IDisposable
{
    private readonly ISecretProvider _secretProvider;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Keyed by tenant and normalized key joined with a NUL character. Each data source is shared
    /// by every store created for that pair.
    /// </summary>
    private readonly ConcurrentDictionary<string, NpgsqlDataSource> _dataSources = new(StringComparer.Ordinal);

    public PluginRelationalStoreFactoryImpl(ISecretProvider secretProvider, IConfiguration configuration)
    {
        _secretProvider = secretProvider ?? throw new ArgumentNullException(nameof(secretProvider));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public IPluginRelationalStore Create(string pluginKey, string tenantId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        var normalizedKey = PluginRelationalNaming.NormalizeKey(pluginKey);
        if (!PluginRelationalNaming.NormalizedKeyPattern().IsMatch(normalizedKey))
        {
            throw new InvalidOperationException(
                $"Plugin key '{pluginKey}' normalizes to an unsafe schema identifier '{normalizedKey}'.");
        }

        var schemaName = PluginRelationalNaming.SchemaName(normalizedKey);
        var cacheKey = tenantId + "\0" + normalizedKey;

        // GetOrAdd may call BuildDataSource more than once under concurrent first calls, but only
        // one result is stored and returned to all callers. A throw caches nothing, so a call
        // after provisioning retries.
        var dataSource = _dataSources.GetOrAdd(cacheKey,
            _ => BuildDataSource(pluginKey, tenantId, normalizedKey, schemaName));

        return new PluginRelationalStoreImpl(dataSource, schemaName);
    }

    private NpgsqlDataSource BuildDataSource(string pluginKey, string tenantId, string normalizedKey, string schemaName)
    {
        var hostConn = _configuration.GetConnectionString("Postgres");
        if (string.IsNullOrWhiteSpace(hostConn))
        {
            throw new InvalidOperationException("ConnectionStrings:Postgres is not configured — cannot build a plugin relational store.");
        }

        // The GetOrAdd factory is synchronous, so the async secret read is waited on; GetResult
        // rethrows its exception unwrapped.
        var password = ReadPasswordAsync(pluginKey, tenantId).GetAwaiter().GetResult();
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException(
                $"No DB password provisioned for plugin '{pluginKey}' (tenant '{tenantId}'). " +
                "The relational schema must be provisioned (storage:relational) before use.");
        }

        var hostBuilder = new NpgsqlConnectionStringBuilder(hostConn);
        // Only host, port and database come from the host connection. Username is the plugin role,
        // and SearchPath makes unqualified names resolve in the plugin schema. The pool keeps no
        // idle minimum and holds at most four connections per pair.
        var runtimeCsb = new NpgsqlConnectionStringBuilder
        {
            Host = hostBuilder.Host,
            Port = hostBuilder.Port,
            Database = hostBuilder.Database,
            Username = PluginRelationalNaming.RoleName(normalizedKey),
            Password = password,
            SearchPath = schemaName,
            MinPoolSize = 0,
            MaxPoolSize = 4,
        };
        return NpgsqlDataSource.Create(runtimeCsb.ConnectionString);
    }

    /// <summary>
    /// Retrieves the plugin's DB password from the secret provider.
    /// </summary>
    private async Task<string?> ReadPasswordAsync(string pluginKey, string tenantId)
    {
        var vaultPath = PluginRelationalNaming.PasswordVaultPath(pluginKey);
        // No token reaches Create, so this read cannot be cancelled.
        var secret = await _secretProvider.GetSecretAsync<PluginDbSecret>(vaultPath, default).ConfigureAwait(false);
        return secret?.Password;
    }

    /// <summary>
    /// Stores already handed out still reference these data sources after disposal.
    /// </summary>
    public void Dispose()
    {
        foreach (var ds in _dataSources.Values)
        {
            ds.Dispose();
        }
        _dataSources.Clear();
    }
}

/// <summary>
/// Tenant-scoped <see cref="IPluginRelationalStore"/> backed by a per-plugin <see cref="NpgsqlDataSource"/>.
/// </summary>
internal sealed class PluginRelationalStoreImpl : IPluginRelationalStore
{
    private readonly NpgsqlDataSource _dataSource;

    internal PluginRelationalStoreImpl(NpgsqlDataSource dataSource, string schemaName)
    {
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        SchemaName = schemaName ?? throw new ArgumentNullException(nameof(schemaName));
    }

    public string SchemaName { get; }

    public PluginRelationalProvider Provider => PluginRelationalProvider.Postgres;

    /// <summary>
    /// Each call returns a new, unopened connection from the shared pool; the caller opens and
    /// disposes it.
    /// </summary>
    public DbConnection CreateConnection() => _dataSource.CreateConnection();
}
