/*
 * Tests WorkspaceTenantMigration, a hosted service whose StartAsync moves rows with tenant_id
 * "local" to the workspace tenant, here "acme". The SQLite test adds a plugin table outside the EF
 * model. It checks the moved rows and a tenant_aliases row that maps local to acme. The PostgreSQL
 * tests run through MigrateOnPostgresAsync on a fresh database, covering a unique-key clash and a
 * schema outside the search path. Secrets come from a LocalSecretProvider over a temporary file
 * that Dispose deletes.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Secrets.Local;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Postgres;

namespace ValraVan.Tests.Infrastructure.MultiTenant;

/// <summary>The workspace's re-homing of its placeholder rows, on the Standalone profile's SQLite.</summary>
public sealed class WorkspaceTenantMigrationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own secrets file.
    /// </summary>
    private readonly string _secrets = Path.Combine(Path.GetTempPath(), $"vv-twm-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_secrets);

    private sealed class Workspace : IWorkspaceTenant
    {
        /// <summary>
        /// Fixed workspace tenant for every case.
        /// </summary>
        public string? TenantId => "acme";
    }

    [Fact]
    public async Task On_SQLite_rows_stamped_with_the_placeholder_move_to_the_workspace_tenant_and_others_stay()
    {
        // An in-memory SQLite database lives only while this connection is open. Handing the same
        // connection to UseSqlite lets the migration's scopes and the raw reads below see the same
        // data.
        using var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var services = new ServiceCollection()
            .AddDbContext<ValraVanDbContext>(o => o.UseSqlite(connection))
            .BuildServiceProvider();
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
            db.Database.EnsureCreated();
            // plugin_notes is made with raw SQL and is not part of the EF model, so the move of
            // row 1 shows that the migration reaches undeclared tables.
            await db.Database.ExecuteSqlRawAsync("""create table plugin_notes ("Id" text primary key, tenant_id text, tenant_name text)""");
            foreach (var (id, tenant, name) in new[] { ("1", "local", "x"), ("2", "other", "y") })
                await db.Database.ExecuteSqlAsync($"insert into plugin_notes values ({id}, {tenant}, {name})");
        }

        var secrets = new LocalSecretProvider(new LocalSecretStore(
            new LocalSecretOptions { FilePath = _secrets },
            new AesGcmSecretProtector(new byte[32])));
        var migration = new WorkspaceTenantMigration(services.GetRequiredService<IServiceScopeFactory>(), new Workspace(),
            secrets, new ConfigurationBuilder().Build(), NullLogger<WorkspaceTenantMigration>.Instance);
        // The migration does its work inside StartAsync, and the call is awaited to completion.
        await migration.StartAsync(CancellationToken.None);

        using var read = connection.CreateCommand();
        // Concatenating rows ordered by Id gives "1=acme,2=other": the local row moved and the
        // other tenant's row stayed.
        read.CommandText = "select group_concat(\"Id\" || '=' || tenant_id, ',') from (select * from plugin_notes order by \"Id\")";
        Assert.Equal("1=acme,2=other", await read.ExecuteScalarAsync());
        using var aliases = connection.CreateCommand();
        // The migration records "local" as an alias of acme.
        aliases.CommandText = "select tenant_id from tenant_aliases where alias = $alias";
        aliases.Parameters.AddWithValue("$alias", "local");
        Assert.Equal("acme", await aliases.ExecuteScalarAsync());
    }

    [Fact]
    public async Task On_PostgreSQL_a_stranded_row_clashing_with_one_under_the_workspace_tenant_stays_and_the_others_move()
        => Assert.Equal("c1=local,c2=acme;1=acme", await MigrateOnPostgresAsync("""
            create table dispatch_holders ("CaseId" text primary key, tenant_id text unique, tenant_name text);
            insert into dispatch_holders values ('c1', 'local', 'x'), ('c2', 'acme', 'y');
            create table plugin_notes ("Id" text primary key, tenant_id text, tenant_name text);
            insert into plugin_notes values ('1', 'local', 'x');
            """,
            """select (select string_agg("CaseId" || '=' || tenant_id, ',' order by "CaseId") from dispatch_holders) || ';' || (select string_agg("Id" || '=' || tenant_id, ',') from plugin_notes)"""));

    [Fact]
    public async Task On_PostgreSQL_rows_in_a_schema_outside_the_search_path_move_to_the_workspace_tenant()
        => Assert.Equal("acme", await MigrateOnPostgresAsync("""
            create schema side;
            create table side.tenants ("Id" text primary key);
            create table side.plugin_notes ("Id" text primary key, tenant_id text, tenant_name text);
            insert into side.plugin_notes values ('1', 'local', 'x');
            """,
            "select tenant_id from side.plugin_notes"));

    /// <summary>Runs the migration on a fresh PostgreSQL database set up by <paramref name="setup"/>
    /// and answers what <paramref name="read"/> reads afterwards.</summary>
    private async Task<object?> MigrateOnPostgresAsync(string setup, string read)
    {
        // A uniquely named database is created on each call, so the cases stay apart.
        var connectionString = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
            ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valravan_test_storage")
        {
            Database = $"valravan_test_twm_{Guid.NewGuid():N}",
        }.ConnectionString;
        var services = new ServiceCollection().AddLogging();
        // Registers ValraVanDbContext on PostgreSQL for this database. EnsureCreatedAsync builds
        // the model's tables before the setup SQL adds the test's own tables.
        new StorageBuilder(services, new ConfigurationBuilder().Build()).UsePostgres(connectionString);
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
        await db.Database.EnsureCreatedAsync();
        try
        {
            await db.Database.ExecuteSqlRawAsync(setup);

            var secrets = new LocalSecretProvider(new LocalSecretStore(
                new LocalSecretOptions { FilePath = _secrets },
                new AesGcmSecretProtector(new byte[32])));
            await new WorkspaceTenantMigration(provider.GetRequiredService<IServiceScopeFactory>(), new Workspace(),
                secrets, new ConfigurationBuilder().Build(), NullLogger<WorkspaceTenantMigration>.Instance)
                .StartAsync(CancellationToken.None);

            // The result is read on a separate Npgsql connection, outside the EF context the test
            // created.
            await using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(read, connection);
            return await command.ExecuteScalarAsync();
        }
        finally
        {
            // Drops the database even if the migration or the read threw.
            await db.Database.EnsureDeletedAsync();
        }
    }
}
