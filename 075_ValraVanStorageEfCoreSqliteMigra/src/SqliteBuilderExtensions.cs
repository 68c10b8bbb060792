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
