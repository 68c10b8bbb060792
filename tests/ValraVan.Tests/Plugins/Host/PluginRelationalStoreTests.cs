/*
 * Tests the per-plugin relational store on SQLite and on PostgreSQL. The SQLite test builds a new
 * service provider for every store. This shows that a tenant's data survives in its own file under
 * a "plugins" folder beside the host database, and that ATTACH is refused. The PostgreSQL tests
 * create a throwaway database over the admin connection, compose the store through
 * PostgresServices with local secrets under the temp root, provision a plugin key for one or two
 * tenants, and query as the plugin role. Their finally blocks clear the Npgsql pools and drop both
 * the database and the role. Exec and Scalar open a fresh connection for each statement, and
 * Command binds parameters by name.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ValraVan.Plugin.Host.Postgres;
using ValraVan.Plugin.Host.Sqlite;
using ValraVan.Plugin.Host.Storage;
using ValraVan.Secrets.Local;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Tests.Plugins.Host;

/// <summary>
/// The per-plugin relational store (storage:relational): 050 on SQLite files, 049 on the real
/// PostgreSQL named by VALRAVAN_TEST_POSTGRES (own database, dropped after).
/// </summary>
public sealed class PluginRelationalStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder for SQLite
    /// files and secrets files, and Dispose removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("vv-plugin-store-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, which would make the
        // recursive delete below fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Sqlite_store_keeps_each_tenants_plugin_data_in_its_own_database()
    {
        var config = Config(("ConnectionStrings:Sqlite", $"Data Source={Path.Combine(_root, "host.db")}"));
        // Each call builds a new container and factory, so each Create below acts like a freshly
        // started host reading the same files.
        IPluginRelationalStoreFactory NewFactory() => new ServiceCollection()
            .AddSingleton(config).AddSqlitePluginRelationalStore()
            .BuildServiceProvider().GetRequiredService<IPluginRelationalStoreFactory>();

        await Exec(NewFactory().Create("Notes.Plugin", "tenant-1"),
            "CREATE TABLE notes (body TEXT); INSERT INTO notes VALUES (@body);", ("@body", "hello"));

        // A fresh host finds the row again; another tenant's database has no such table.
        Assert.Equal("hello", await Scalar(NewFactory().Create("Notes.Plugin", "tenant-1"), "SELECT body FROM notes"));
        Assert.Equal(0L, await Scalar(NewFactory().Create("Notes.Plugin", "tenant-2"),
            "SELECT count(*) FROM sqlite_master WHERE name = @name", ("@name", "notes")));
        // Shows the file naming with these inputs: "Notes.Plugin" and "tenant-1" give
        // "tenant_1.notes_plugin.db", which is lower case, uses underscores for the dot and dash,
        // and puts the tenant first.
        Assert.True(File.Exists(Path.Combine(_root, "plugins", "tenant_1.notes_plugin.db")));

        // A plugin connection may not attach any other database file.
        await Assert.ThrowsAsync<SqliteException>(() => Exec(NewFactory().Create("Notes.Plugin", "tenant-1"),
            "ATTACH DATABASE @file AS host", ("@file", Path.Combine(_root, "host.db"))));
    }

    [Fact]
    public async Task Postgres_provisioning_gives_the_plugin_its_own_schema_and_role()
    {
        // Connects to the "postgres" maintenance database with pooling off, so each AdminAsync
        // session really closes when it is disposed.
        var admin = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
            ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres") { Database = "postgres", Pooling = false };
        var database = "valravan_test_plugin_host";
        // Roles belong to the whole cluster and survive DROP DATABASE, so eight hex digits from a
        // new GUID keep the role name gf_plugin_<key> unique on each run.
        var key = "hosttest" + Guid.NewGuid().ToString("N")[..8];
        // AdminAsync splits on "; ", so DROP and CREATE go to the server as separate commands.
        await AdminAsync(admin, $"DROP DATABASE IF EXISTS {database} WITH (FORCE); CREATE DATABASE {database}");
        try
        {
            await using var sp = PostgresServices(admin, database, new NotesSchema(key));

            // Provisioning has to come first: it prepares the schema and role and runs
            // NotesSchema's migration, so the notes table exists for the INSERT below.
            await sp.GetRequiredService<IPluginDatabaseProvisioner>().EnsureProvisionedAsync(key, "t1", default);
            var store = sp.GetRequiredService<IPluginRelationalStoreFactory>().Create(key, "t1");

            // From the key, the schema name is "plugin_" + key and the login role is "gf_plugin_"
            // + key.
            Assert.Equal("plugin_" + key, store.SchemaName);
            await Exec(store, "INSERT INTO notes (body) VALUES (@body)", ("@body", "hello"));
            Assert.Equal("hello", await Scalar(store, "SELECT body FROM notes"));
            Assert.Equal("gf_plugin_" + key, await Scalar(store, "SELECT current_user"));
            // Data rights only: the plugin role can neither create tables nor reach public.
            await Assert.ThrowsAsync<PostgresException>(() => Exec(store, "CREATE TABLE public.escape (x int)"));
            // The unqualified name would land in the plugin schema, and the role has no CREATE
            // right there either, so both CREATE TABLE attempts throw.
            await Assert.ThrowsAsync<PostgresException>(() => Exec(store, "CREATE TABLE extra (x int)"));
        }
        finally
        {
            // Clears pooled sessions left from the test; WITH (FORCE) ends any that remain. The
            // role is dropped on its own because it outlives the database.
            NpgsqlConnection.ClearAllPools();
            await AdminAsync(admin, $"DROP DATABASE IF EXISTS {database} WITH (FORCE); DROP ROLE IF EXISTS gf_plugin_{key}");
        }
    }

    [Fact]
    public async Task Postgres_provisioning_for_a_second_tenant_keeps_the_first_tenants_login()
    {
        var admin = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
            ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres") { Database = "postgres", Pooling = false };
        var key = "hosttest" + Guid.NewGuid().ToString("N")[..8];
        // The database is named after the random key here, unlike the fixed name in the first
        // PostgreSQL test.
        var database = "valravan_test_" + key;
        await AdminAsync(admin, $"CREATE DATABASE {database}");
        try
        {
            await using var sp = PostgresServices(admin, database);

            await sp.GetRequiredService<IPluginDatabaseProvisioner>().EnsureProvisionedAsync(key, "t1", default);
            // Both tenants share one role name because it is derived only from the key. The
            // assertion below shows that provisioning "t2" leaves "t1" still able to log in as
            // that role.
            await sp.GetRequiredService<IPluginDatabaseProvisioner>().EnsureProvisionedAsync(key, "t2", default);

            Assert.Equal("gf_plugin_" + key,
                await Scalar(sp.GetRequiredService<IPluginRelationalStoreFactory>().Create(key, "t1"), "SELECT current_user"));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await AdminAsync(admin, $"DROP DATABASE IF EXISTS {database} WITH (FORCE); DROP ROLE IF EXISTS gf_plugin_{key}");
        }
    }

    /// <summary>The relational store over <paramref name="database"/> with local secrets, as the host
    /// composes it, with the given plugin migrations.</summary>
    private ServiceProvider PostgresServices(NpgsqlConnectionStringBuilder admin, string database, params IPluginSchemaContributor[] schemas)
    {
        // The normal and the privileged connection strings both point at the test database as the
        // admin user. The store's own connections then run as the plugin role, as the current_user
        // checks show.
        var hostConn = new NpgsqlConnectionStringBuilder(admin.ConnectionString) { Database = database }.ConnectionString;
        var config = Config(
            ("ConnectionStrings:Postgres", hostConn),
            ("ConnectionStrings:PostgresPrivileged", hostConn),
            ("Standalone:Secrets:FilePath", Path.Combine(_root, "secrets.enc")),
            ("Standalone:Secrets:KeyPath", Path.Combine(_root, "secret.key")),
            ("Standalone:Secrets:StatePath", Path.Combine(_root, "secrets.state")));
        var services = new ServiceCollection().AddLogging().AddSingleton(config);
        services.AddLocalSecrets(config);
        // Each contributor is registered as its own singleton. The second-tenant test passes none,
        // so provisioning runs there with no plugin migration.
        foreach (var schema in schemas) services.AddSingleton(schema);
        return services.AddPluginRelationalStore().BuildServiceProvider();
    }

    /// <summary>The plugin's own migration, run by the provisioner on the privileged connection.</summary>
    private sealed class NotesSchema(string key) : IPluginSchemaContributor
    {
        public string PluginKey => key;
        public string? AdditionalPrivilegedSql(string schema, string database) => null;

        /// <summary>
        /// IF NOT EXISTS lets the migration run again on an already provisioned schema without
        /// failing.
        /// </summary>
        public async Task ApplyMigrationsAsync(DbConnection connection, CancellationToken ct)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS notes (id serial PRIMARY KEY, body text NOT NULL)";
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// The cast to string? matches the nullable value type that AddInMemoryCollection expects.
    /// </summary>
    private static IConfiguration Config(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, (string?)v.Value))).Build();

    private static async Task Exec(IPluginRelationalStore store, string sql, params (string Name, object Value)[] values)
    {
        await using var conn = store.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = Command(conn, sql, values);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<object?> Scalar(IPluginRelationalStore store, string sql, params (string Name, object Value)[] values)
    {
        await using var conn = store.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = Command(conn, sql, values);
        return await cmd.ExecuteScalarAsync();
    }

    /// <summary>
    /// Parameters are created through the connection's own provider, so the helper serves SQLite
    /// and Npgsql alike. The caller owns and disposes the returned command.
    /// </summary>
    private static DbCommand Command(DbConnection conn, string sql, (string Name, object Value)[] values)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in values)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            cmd.Parameters.Add(parameter);
        }
        return cmd;
    }

    private static async Task AdminAsync(NpgsqlConnectionStringBuilder admin, string sql)
    {
        await using var conn = new NpgsqlConnection(admin.ConnectionString);
        await conn.OpenAsync();
        // The split is purely textual and is fed only the fixed admin strings above, none of which
        // contain "; " inside a statement.
        foreach (var statement in sql.Split("; "))
        {
            await using var cmd = new NpgsqlCommand(statement, conn);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
