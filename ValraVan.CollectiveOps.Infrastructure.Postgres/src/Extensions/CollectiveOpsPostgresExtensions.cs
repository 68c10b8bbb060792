using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.CollectiveOps.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.CollectiveOps.Infrastructure.Postgres.Extensions;

/// <summary>
/// Composition root of the CollectiveOps Postgres sink: a <c>Singleton
/// IDbContextFactory</c> over the Npgsql provider, the read store resolved
/// <c>Scoped</c>, and an optional <c>HostedService</c> that applies pending
/// migrations at startup.
/// </summary>
public static class CollectiveOpsPostgresExtensions
{
    /// <summary>
    /// Registers the Postgres store behind
    /// <see cref="ICollectiveOpReadStore"/>.
    /// autoMigrate=true registers the migrator hosted service.
    /// </summary>
    public static IServiceCollection AddCollectiveOpsPostgres(
        this IServiceCollection services,
        string connectionString,
        bool autoMigrate = true,
        Action<DbContextOptionsBuilder>? configureDb = null)
    {
        // Checked even when configureDb is given and the string is then never used.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // A host that wires another provider passes configureDb and owns the
        // full options builder; otherwise Npgsql is used with this assembly's
        // migrations.
        services.AddDbContextFactory<CollectiveOpsDbContext>(configureDb ?? (options =>
            options.UseNpgsql(connectionString, npgsql =>
                npgsql.MigrationsAssembly(typeof(CollectiveOpsDbContext).Assembly.GetName().Name))),
            ServiceLifetime.Singleton);

        // Scoped over a singleton factory: each scope gets its own store, and that store can
        // create short-lived contexts.
        services.AddScoped<ICollectiveOpReadStore, PostgresCollectiveOpReadStore>();

        if (autoMigrate)
            services.AddHostedService<CollectiveOpsMigrationService>();

        return services;
    }

    /// <summary>
    /// Runs only when autoMigrate is true, once at host start, before the host begins serving.
    /// </summary>
    private sealed class CollectiveOpsMigrationService : IHostedService
    {
        private readonly IDbContextFactory<CollectiveOpsDbContext> _factory;
        private readonly ILogger<CollectiveOpsMigrationService> _logger;

        public CollectiveOpsMigrationService(
            IDbContextFactory<CollectiveOpsDbContext> factory,
            ILogger<CollectiveOpsMigrationService> logger)
        {
            _factory = factory;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                await using var db = await _factory.CreateDbContextAsync(cancellationToken);
                // Compares the migrations in the assembly with the history table; a database that
                // cannot be reached throws here and lands in the general catch.
                var pending = (await db.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
                if (pending.Count > 0)
                {
                    _logger.LogInformation(
                        "CollectiveOpsDbContext: applying {Count} pending migrations: {Names}",
                        pending.Count, string.Join(", ", pending));
                    // Applies all pending migrations in order; failing partway can leave earlier
                    // ones applied.
                    await db.Database.MigrateAsync(cancellationToken);
                    _logger.LogInformation("CollectiveOpsDbContext: migrations applied.");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation at startup is passed on so the host stops, and is not logged as a
                // migration failure.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures do not block startup, so the app may then run against an outdated
                // schema.
                _logger.LogWarning(ex,
                    "CollectiveOpsDbContext: migration check failed — app starting without CollectiveOps migrations applied.");
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
