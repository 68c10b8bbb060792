/*
 * Registers SQLite storage on a temporary database file, runs the storage initializer, and checks
 * the result against the EF Core model. Every migration must be applied, no model changes may be
 * pending, and every mapped column must be selectable. A second test writes an inbox item with
 * only some fields set and checks the values filled in for the rest, including CreatedAt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Storage.EfCore.Sqlite;

namespace ValraVan.Tests.Storage.Migrations;

/// <summary>075's migrations, applied by the storage initializer to an empty SQLite file.</summary>
public sealed class SqliteMigrationsTests : IDisposable
{
    /// <summary>
    /// A unique file for each test instance, deleted in Dispose after the provider has released it.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"valravan-migrations-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _provider;

    public SqliteMigrationsTests()
    {
        var services = new ServiceCollection().AddLogging();
        // Pooling=False means no pooled connection keeps the file open when Dispose deletes it.
        new StorageBuilder(services, new ConfigurationBuilder().Build()).UseSqlite($"Data Source={_file};Pooling=False");
        _provider = services.BuildServiceProvider();
    }

    /// <summary>
    /// Starts every registered StorageInitializationService, which applies the migrations to the
    /// file. It then returns a new context from the factory, which the caller disposes.
    /// </summary>
    private async Task<ValraVanDbContext> MigratedAsync()
    {
        foreach (var hosted in _provider.GetServices<IHostedService>().OfType<StorageInitializationService>())
            await hosted.StartAsync(default);
        return _provider.GetRequiredService<IDbContextFactory<ValraVanDbContext>>().CreateDbContext();
    }

    [Fact]
    public async Task Empty_file_gets_every_migration_and_every_table_and_column_of_the_model()
    {
        await using var db = await MigratedAsync();

        Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
        foreach (var entity in db.Model.GetEntityTypes())
        {
            // The schema is null because these SQLite tables are addressed by name alone.
            var table = StoreObjectIdentifier.Table(entity.GetTableName()!, null);
            // Properties that have no column in this table are dropped from the list.
            var columns = entity.GetProperties().Select(p => p.GetColumnName(table)).Where(c => c != null);
            // LIMIT 0 returns no rows but still makes SQLite resolve every named column. A column
            // missing from the migrated table therefore fails the statement.
            await db.Database.ExecuteSqlRawAsync(
                $"SELECT \"{string.Join("\", \"", columns)}\" FROM \"{table.Name}\" LIMIT 0");
        }
    }

    [Fact]
    public async Task Inbox_item_round_trips_with_the_database_clock_filling_created_at()
    {
        var id = Guid.NewGuid();
        await using (var db = await MigratedAsync())
        {
            db.InboxItems.Add(new InboxItemEntity
            {
                Id = id, TenantId = "t1", UserId = "u1", Source = "mail", Title = "Hello",
                ContentJson = """{"a":1}""", CanonicalTags = ["x"], ApproverTargets = ["ops"],
            });
            await db.SaveChangesAsync();
        }

        await using var read = _provider.GetRequiredService<IDbContextFactory<ValraVanDbContext>>().CreateDbContext();
        var item = await read.InboxItems.SingleAsync(i => i.Id == id);
        // Status and Priority were never set on the new entity, yet they come back as pending and
        // medium.
        Assert.Equal(("Hello", """{"a":1}""", "pending", "medium"), (item.Title, item.ContentJson, item.Status, item.Priority));
        Assert.Equal(["ops"], item.ApproverTargets);
        // CreatedAt was never set on insert. The five-minute window on each side allows for clock
        // differences between the database and the test.
        Assert.InRange(item.CreatedAt, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
    }

    public void Dispose()
    {
        _provider.Dispose();
        File.Delete(_file);
    }
}
