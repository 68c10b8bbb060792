using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;

namespace ValraVan.Configuration.Redis.Extensions;

/// <summary>
/// Extension methods for IConfigurationBuilder to enable Redis-backed configuration with feature flags.
/// </summary>
public static class RedisConfigurationExtensions
{
    /// <summary>
    /// Adds Redis-backed configuration provider with feature flags support.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configureOptions">Action to configure Redis options.</param>
    /// <returns>The configuration builder for chaining.</returns>
    public static IConfigurationBuilder AddRedis(
        this IConfigurationBuilder builder,
        Action<RedisOptions> configureOptions)
    {
        // Options are built and checked once here, so every provider this registration creates
        // shares the same settings.
        var options = new RedisOptions();
        configureOptions(options);
        // Validation runs before the source is added, so an invalid setup fails at startup instead
        // of on the first flag lookup.
        options.Validate();

        // One feature flag provider is created per registration and handed to the source, so every
        // provider built from that source reads through the same instance.
        var configurationSource = new RedisConfigurationSource(new RedisFeatureFlagProvider(options), options);

        builder.Add(configurationSource);

        return builder;
    }

    /// <summary>
    /// Adds Redis-backed configuration provider with feature flags support using settings from a configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configurationSection">The configuration section containing Redis settings.</param>
    /// <returns>The configuration builder for chaining.</returns>
    public static IConfigurationBuilder AddRedis(
        this IConfigurationBuilder builder,
        string configurationSection = "Redis")
    {
        // Try to bind Redis settings from configuration
        var config = builder.Build();
        // This reads a temporary build of the sources added so far, so Redis settings must come
        // from a source registered before this call.
        var redisSection = config.GetSection(configurationSection);

        // With an empty or missing section, nothing is added and the builder comes back unchanged,
        // with no error.
        if (redisSection.GetChildren().Any())
        {
            var options = new RedisOptions();
            // Without a connection string the bound options are dropped and no Redis source is
            // added.
            redisSection.Bind(options);

            // If we have a connection string in config, use it to set up full configuration
            if (!string.IsNullOrEmpty(options.ConnectionString))
            {
                options.Validate();
                // Every bound property is copied explicitly, so a new option added to RedisOptions
                // must also be listed here or binding will ignore it.
                return AddRedis(builder, opt =>
                {
                    opt.ConnectionString = options.ConnectionString;
                    opt.Database = options.Database;
                    opt.KeyPrefix = options.KeyPrefix;
                    opt.DefaultExpiry = options.DefaultExpiry;
                    opt.DefaultValue = options.DefaultValue;
                    opt.EnableChangeNotifications = options.EnableChangeNotifications;
                    opt.ConnectRetry = options.ConnectRetry;
                    opt.ConnectTimeout = options.ConnectTimeout;
                    opt.SyncTimeout = options.SyncTimeout;
                    opt.KeepAlive = options.KeepAlive;
                });
            }
        }

        return builder;
    }

    /// <summary>
    /// Adds Redis-backed configuration provider with feature flags support using a connection string.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="connectionString">Redis connection string (e.g., "localhost:6379").</param>
    /// <returns>The configuration builder for chaining.</returns>
    public static IConfigurationBuilder AddRedisFromConnectionString(
        this IConfigurationBuilder builder,
        string connectionString)
    {
        // Only the host, port, database and prefix are taken from the string; every other option
        // keeps its default.
        var options = ParseConnectionString(connectionString);

        return AddRedis(builder, opt =>
        {
            opt.ConnectionString = options.ConnectionString;
            opt.Database = options.Database;
            opt.KeyPrefix = options.KeyPrefix;
        });
    }

    /// <summary>
    /// Adds Redis-backed configuration provider with feature flags support.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configureOptions">Action to configure Redis options.</param>
    /// <returns>The configuration builder for chaining.</returns>
    public static IConfigurationBuilder AddRedisFeatureFlags(
        this IConfigurationBuilder builder,
        Action<RedisOptions> configureOptions)
    {
        return builder.AddRedis(configureOptions);
    }

    /// <summary>
    /// Adds Redis-backed configuration provider with feature flags support using configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configurationSection">The configuration section containing Redis settings.</param>
    /// <returns>The configuration builder for chaining.</returns>
    public static IConfigurationBuilder AddRedisFeatureFlags(
        this IConfigurationBuilder builder,
        string configurationSection = "Redis")
    {
        return builder.AddRedis(configurationSection);
    }

    /// <summary>
    /// Parses a Redis connection string into RedisOptions.
    /// </summary>
    private static RedisOptions ParseConnectionString(string connectionString)
    {
        // Simple parsing for connection strings like "localhost:6379"
        var uri = new Uri(connectionString.Contains("://") ? connectionString : "redis://" + connectionString);
        // Host and port are rebuilt from the parsed URI, so anything else in the string, such as
        // credentials, is dropped. "localhost:6379" gives "localhost:6379" with database 0.
        var options = new RedisOptions
        {
            ConnectionString = uri.Port == -1 ? uri.Host : $"{uri.Host}:{uri.Port}",
            Database = 0
        };

        // Check for database in path
        if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/")
        {
            if (int.TryParse(uri.AbsolutePath.TrimStart('/'), out var db))
            {
                options.Database = db;
            }
        }

        // Check for prefix in query parameters
        var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
        // A prefix is set only when the query has one, so otherwise KeyPrefix keeps the
        // RedisOptions default.
        if (queryParams["prefix"] != null)
        {
            options.KeyPrefix = queryParams["prefix"]!;
        }

        return options;
    }
}
