/*
 * Runs the PostgreSQL storage setup against a real server named by VALRAVAN_TEST_POSTGRES, or a
 * local default. It uses a dedicated database that each test drops both before and after it runs.
 * One test creates an empty database, lets the storage initializer build the first-start schema,
 * applies the migrations over it and draws sequence numbers. The other test drops the outbox table
 * and shows that a second initializer start puts it back.
 */
using Dispatch.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Postgres;

namespace ValraVan.Tests.Storage.Migrations;

/// <summary>074's migrations against the real PostgreSQL named by VALRAVAN_TEST_POSTGRES.</summary>
public class PostgresMigrationsTests
{
    /// <summary>
    /// The Database key is overridden, so these tests drop and recreate
    /// valravan_test_storage_migrations instead of the database that the variable or the default
    /// names.
    /// </summary>
    private static readonly string ConnectionString = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valravan_test_storage")
    {
        Database = "valravan_test_storage_migrations",
    }.ConnectionString;

    [Fact]
    public async Task Migrations_apply_over_the_first_start_schema_and_feed_the_sequence_allocator()
    {
        var services = new ServiceCollection().AddLogging();
        new StorageBuilder(services, new ConfigurationBuilder().Build()).UsePostgres(ConnectionString);
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
        // Clears any database left over from an earlier run, so that creation starts from nothing.
        await db.Database.EnsureDeletedAsync();
        try
        {
            // An empty database, as a deployment provides; first start creates the schema from the
            // model and the migrations then run over it.
            await db.GetService<IRelationalDatabaseCreator>().CreateAsync();
            // The provider is not hosted, so the initializer services are started directly.
            foreach (var hosted in provider.GetServices<IHostedService>().OfType<StorageInitializationService>())
                await hosted.StartAsync(default);
            // MigrateAsync runs over tables the initializer already made. The next line then
            // requires every known migration to be recorded as applied.
            await db.Database.MigrateAsync();

            Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
            var numbers = await scope.ServiceProvider.GetRequiredService<IEventSequenceAllocator>().AllocateAsync(3);
            // On a new database the allocator hands out 1, 2 and 3 as its first three numbers.
            Assert.Equal([1L, 2L, 3L], numbers);
        }
        finally
        {
            // Runs in finally, so the server is left without the database even when an assertion
            // fails.
            await db.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public async Task A_start_on_a_schema_without_the_outbox_table_creates_it()
    {
        var services = new ServiceCollection().AddLogging();
        new StorageBuilder(services, new ConfigurationBuilder().Build()).UsePostgres(ConnectionString);
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
        await db.Database.EnsureDeletedAsync();
        try
        {
            await db.GetService<IRelationalDatabaseCreator>().CreateAsync();
            // Single() also asserts that exactly one initializer is registered.
            var initialization = provider.GetServices<IHostedService>().OfType<StorageInitializationService>().Single();
            await initialization.StartAsync(default);
            // A database from before the outbox: Events is there, OutboxEntries is not.
            await db.Database.ExecuteSqlRawAsync("DROP TABLE \"OutboxEntries\"");

            // The same initializer instance is started a second time, on a schema that now lacks
            // OutboxEntries.
            await initialization.StartAsync(default);

            // Counting the set succeeds only if the table exists again, and it holds no rows.
            Assert.Equal(0, await db.Set<OutboxEntry>().CountAsync());
        }
        finally
        {
            await db.Database.EnsureDeletedAsync();
        }
    }
}
