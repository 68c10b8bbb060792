using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using ValraVan.Media.Abstractions;

namespace ValraVan.Media.Infrastructure.Postgres.Extensions;

/// <summary>Registration of the media asset store.</summary>
public static class MediaPostgresExtensions
{
    /// <summary>
    /// Adds <see cref="IMediaAssetStore"/> and its table. With <paramref name="separateDbContext"/>
    /// the module keeps its own PostgreSQL database on <paramref name="connectionString"/>
    /// (<paramref name="configureDb"/> may still override the options); without it the module
    /// shares the host's database through <paramref name="configureDb"/>, which is then required.
    /// The table is created from the model at startup when missing.
    /// </summary>
    public static IServiceCollection AddMediaPostgres(
        this IServiceCollection services,
        string connectionString,
        bool separateDbContext = true,
        Action<DbContextOptionsBuilder>? configureDb = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var configure = configureDb
            ?? (separateDbContext
                ? options => options.UseNpgsql(connectionString)
                : throw new ArgumentException("A shared database needs the host's options.", nameof(configureDb)));

        services.AddDbContextFactory<MediaDbContext>(configure, ServiceLifetime.Singleton);
        services.AddHttpClient("media-ingest");
        services.AddSingleton<IMediaAssetStore, MediaAssetStore>();
        services.AddHostedService<MediaSchema>();
        return services;
    }

    /// <summary>Creates the media table and its indexes from the model when the database lacks it.</summary>
    private sealed class MediaSchema(IDbContextFactory<MediaDbContext> contexts, ILogger<MediaSchema> logger) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                await using var db = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                var exists = db.Database.IsSqlite()
                    ? await db.Database.SqlQuery<int>($"SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'media_asset'")
                        .SingleAsync(cancellationToken).ConfigureAwait(false) > 0
                    : await db.Database.SqlQuery<int>($"SELECT COUNT(*)::int AS \"Value\" FROM information_schema.tables WHERE table_name = 'media_asset'")
                        .SingleAsync(cancellationToken).ConfigureAwait(false) > 0;
                if (exists) return;

                var operations = db.GetService<IMigrationsModelDiffer>()
                    .GetDifferences(null, db.GetService<IDesignTimeModel>().Model.GetRelationalModel())
                    .Where(o => o is CreateTableOperation or CreateIndexOperation)
                    .ToList();
                foreach (var command in db.GetService<IMigrationsSqlGenerator>().Generate(operations, db.Model))
                    await db.Database.ExecuteSqlRawAsync(command.CommandText, cancellationToken).ConfigureAwait(false);
                logger.LogInformation("Media table created");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Media table check failed; media ingest will fail until the table exists");
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
