/*
 * Registers PostgreSQL-backed storage on a StorageBuilder in three ways: a connection string with
 * fixed Npgsql retry, a caller-supplied DbContextOptionsBuilder action, or a connection string
 * enriched from PostgresResilienceOptions. Each path first adds the Postgres error detector,
 * sequence allocator and resumable event reader with TryAdd, then hands context setup to
 * UseEfCore. The resilience path also writes pool settings into the connection string. It
 * registers the options, an infrastructure event publisher, and an EfCoreResiliencePolicy that
 * shares those options and the detector.
 */
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using System;

namespace ValraVan.Storage.EfCore.Postgres
{
    public static class PostgresBuilderExtensions
    {
        /// <summary>
        /// Basic PostgreSQL registration with minimal resilience.
        /// </summary>
        public static StorageBuilder UsePostgres(
            this StorageBuilder builder,
            string connectionString,
            Action<NpgsqlDbContextOptionsBuilder>? configurePostgres = null)
        {
            // TryAdd keeps any detector, allocator or reader registered before this call. The
            // allocator is scoped because it takes the ValraVanDbContext.
            builder.Services.TryAddSingleton<IProviderErrorDetector, PostgresErrorDetector>();
            builder.Services.TryAddScoped<IEventSequenceAllocator, PostgresEventSequenceAllocator>();
            // Registers the resumable event reader.
            builder.Services.TryAddScoped<IResumableEventReader, PostgresResumableEventReader>();

            // Register base EF Core resilience infrastructure
            builder.Services.AddEfCoreResilience();

            // Register EF Core with Npgsql
            builder.UseEfCore<ValraVanDbContext>(ef =>
            {
                ef.UseNpgsql(connectionString, npgsqlOptions =>
                {
                    // Sets up to 3 retries with at most 5 seconds between them. Null
                    // errorCodesToAdd keeps Npgsql's own transient list without extra SqlState
                    // codes.
                    npgsqlOptions.EnableRetryOnFailure(maxRetryCount: 3, maxRetryDelay: TimeSpan.FromSeconds(5), errorCodesToAdd: null);
                    npgsqlOptions.MigrationsAssembly("ValraVan.Storage.EfCore.Postgres");
                    // Runs after the defaults, so the caller can override the retry or migrations
                    // settings.
                    configurePostgres?.Invoke(npgsqlOptions);
                });
            });

            return builder;
        }

        /// <summary>
        /// PostgreSQL registration using EF Core's DbContextOptionsBuilder (low-level API).
        /// </summary>
        public static StorageBuilder UsePostgres(
            this StorageBuilder builder,
            Action<DbContextOptionsBuilder> configure)
        {
            builder.Services.TryAddSingleton<IProviderErrorDetector, PostgresErrorDetector>();
            builder.Services.TryAddScoped<IEventSequenceAllocator, PostgresEventSequenceAllocator>();
            builder.Services.TryAddScoped<IResumableEventReader, PostgresResumableEventReader>();

            // Register base EF Core resilience infrastructure
            builder.Services.AddEfCoreResilience();

            // Register EF Core with custom configuration
            builder.UseEfCore<ValraVanDbContext>(configure);

            return builder;
        }

        /// <summary>
        /// PostgreSQL registration with comprehensive resilience options.
        /// Provides production-ready defaults with full customization support.
        /// </summary>
        public static StorageBuilder UsePostgresWithResilience(
            this StorageBuilder builder,
            string baseConnectionString,
            Action<PostgresResilienceOptions>? configureResilience = null)
        {
            var resilienceOptions = new PostgresResilienceOptions();
            configureResilience?.Invoke(resilienceOptions);
            // Order matters: defaults first, then the callback, then Validate. An invalid
            // combination such as MinPoolSize above MaxPoolSize throws before any service is
            // registered.
            resilienceOptions.Validate();

            // Apply Npgsql connection pool settings to connection string
            var enhancedConnectionString = resilienceOptions.ApplyToConnectionString(baseConnectionString);

            builder.Services.TryAddSingleton<IProviderErrorDetector, PostgresErrorDetector>();
            builder.Services.TryAddScoped<IEventSequenceAllocator, PostgresEventSequenceAllocator>();
            builder.Services.TryAddScoped<IResumableEventReader, PostgresResumableEventReader>();

            // Register resilience options
            builder.Services.AddSingleton(resilienceOptions);

            // Register storage infrastructure event publisher
            builder.Services.AddSingleton<StorageInfrastructureEvents>();
            // Forwarding to the concrete registration makes both service types resolve to one
            // singleton, so the policy and consumers of the interface share one publisher.
            builder.Services.AddSingleton<IStorageInfrastructureEvents>(sp => sp.GetRequiredService<StorageInfrastructureEvents>());

            // Register resilience policy
            builder.Services.AddSingleton<IResiliencePolicy>(sp =>
            {
                var infraEvents = sp.GetRequiredService<StorageInfrastructureEvents>();
                // Resolves whichever IProviderErrorDetector won the TryAdd above, so a custom
                // detector added earlier also drives the policy.
                var errorDetector = sp.GetRequiredService<IProviderErrorDetector>();
                return new EfCoreResiliencePolicy(resilienceOptions, infraEvents, errorDetector);
            });

            // Register EF Core with Npgsql and comprehensive options
            builder.UseEfCore<ValraVanDbContext>(ef =>
            {
                ef.UseNpgsql(enhancedConnectionString, npgsqlOptions =>
                {
                    // Npgsql built-in retry as fallback
                    if (resilienceOptions.EnableNpgsqlRetry)
                    {
                        // Added only when EnableNpgsqlRetry is true. With defaults that is 3
                        // retries and a 5-second maximum delay.
                        npgsqlOptions.EnableRetryOnFailure(
                            maxRetryCount: resilienceOptions.NpgsqlMaxRetries,
                            maxRetryDelay: TimeSpan.FromSeconds(resilienceOptions.NpgsqlRetryDelaySeconds),
                            errorCodesToAdd: null);
                    }

                    npgsqlOptions.MigrationsAssembly("ValraVan.Storage.EfCore.Postgres");
                });
            });

            return builder;
        }
    }
}
