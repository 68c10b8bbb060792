using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore.Extensions;

namespace ValraVan.Storage.EfCore.Sqlite;

/// <summary>
/// SQLite registration of the ValraVan write model, the standalone counterpart of UsePostgres.
/// </summary>
public static class SqliteBuilderExtensions
{
    /// <summary>Assembly holding the SQLite migrations of <see cref="ValraVanDbContext"/>.</summary>
    public const string MigrationsAssembly = "ValraVan.Storage.EfCore.Sqlite";

    /// <summary>
    /// Registers <see cref="ValraVanDbContext"/> on SQLite with this assembly's migrations, which
    /// the storage initializer applies at start.
    /// </summary>
    public static StorageBuilder UseSqlite(
        this StorageBuilder builder,
        string connectionString,
        Action<SqliteDbContextOptionsBuilder>? configureSqlite = null)
    {
        builder.Services.TryAddSingleton<IProviderErrorDetector, DefaultProviderErrorDetector>();
        builder.Services.AddEfCoreResilience();

        // Write-ahead logging, as the plugin stores have it (054 PluginDbContextOptions): SQLite keeps
        // the mode in the database file, so switching it once covers every later connection, and
        // readers no longer hold off a writer ("database is locked").
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=WAL";
            command.ExecuteScalar();
        }

        builder.UseEfCore<ValraVanDbContext>(ef => ef
            .UseSqlite(connectionString, sqlite =>
            {
                sqlite.MigrationsAssembly(MigrationsAssembly);
                configureSqlite?.Invoke(sqlite);
            })
            .UseSqliteColumnTypeTranslation());

        return builder;
    }
}
