using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Configuration.Abstractions;
using ValraVan.Coordination;

namespace ValraVan.Configuration.Redis.Extensions;

/// <summary>
///     Extension methods for adding Redis feature flag providers.
/// </summary>
public static class RedisConfigurationBuilderExtensions
{
    /// <summary>
    ///     Adds Redis-based feature flag provider.
    /// </summary>
    public static ValraVanConfigurationBuilder UseRedisFeatureFlags(
        this ValraVanConfigurationBuilder builder,
        Action<RedisOptions> configureOptions)
    {
        var options = new RedisOptions();
        configureOptions(options);
        // Validated eagerly so bad settings fail at startup rather than on first resolve of the
        // provider.
        options.Validate();

        // The delegate is registered again for IOptions, so it runs a second time when the options
        // are first resolved and must give the same result both times.
        builder.Services.Configure(configureOptions);

        builder.Services.AddSingleton<IFeatureFlagProvider>(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<RedisOptions>>().Value;

            return new RedisFeatureFlagProvider(opts);
        });

        builder.Services.AddSingleton<IFeatureFlagReader>(sp =>
            sp.GetRequiredService<IFeatureFlagProvider>());
        builder.Services.AddSingleton<IFeatureFlagWriter>(sp =>
            sp.GetRequiredService<IFeatureFlagProvider>());
        builder.Services.AddSingleton<IFeatureFlagObservable>(sp =>
            sp.GetRequiredService<IFeatureFlagProvider>());

        // If ConfigurationBuilder exists, add configuration source too (for hybrid scenarios)
        if (builder.ConfigurationBuilder != null)
        {
            // The configuration source gets a field-by-field copy of the eagerly built options; a
            // new RedisOptions property must be added here too.
            builder.ConfigurationBuilder.AddRedis(opt =>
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

        return builder;
    }

    /// <summary>
    ///     Adds Redis feature flags from configuration section.
    /// </summary>
    public static ValraVanConfigurationBuilder UseRedisFeatureFlags(
        this ValraVanConfigurationBuilder builder,
        string configurationSection = "Redis")
    {
        var section = builder.Configuration.GetSection(configurationSection);
        // An empty or absent section throws rather than binding to all defaults.
        if (!section.GetChildren().Any())
        {
            throw new InvalidOperationException($"Configuration section '{configurationSection}' not found.");
        }

        var options = new RedisOptions();
        section.Bind(options);

        return builder.UseRedisFeatureFlags(opt =>
        {
            // Values are copied out of the bound instance so the delegate can be replayed by the
            // options system.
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

    /// <summary>
    ///     Adds Redis feature flags from the "Redis" section.
    /// </summary>
    public static ValraVanConfigurationBuilder UseRedisFeatureFlags(
        this ValraVanConfigurationBuilder builder)
    {
        return builder.UseRedisFeatureFlags("Redis");
    }

    /// <summary>
    ///     Adds the Redis-based feature flag provider, the same as UseRedisFeatureFlags.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configureOptions">Option configuration action.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisCache(
        this ValraVanConfigurationBuilder builder,
        Action<RedisOptions> configureOptions)
    {
        // Identical registration to UseRedisFeatureFlags; calling both registers the provider
        // twice and the later singleton wins.
        return builder.UseRedisFeatureFlags(configureOptions);
    }

    /// <summary>
    ///     Adds Redis-based distributed lock manager with configuration.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configureOptions">Option configuration action.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisDistributedLocks(
        this ValraVanConfigurationBuilder builder,
        Action<RedisLockOptions> configureOptions)
    {
        var options = new RedisLockOptions();
        configureOptions(options);
        options.Validate();

        builder.Services.Configure(configureOptions);
        builder.Services.AddSingleton<IDistributedLockManager>(sp =>
        {
            var lockOptions = sp.GetRequiredService<IOptions<RedisLockOptions>>().Value;

            return new RedisDistributedLockManager(
                lockOptions,
                sp.GetService<Microsoft.Extensions.Logging.ILogger<RedisDistributedLockManager>>());
        });

        return builder;
    }

    /// <summary>
    ///     Adds Redis-based distributed lock manager from configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configurationSection">The configuration section path.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisDistributedLocks(
        this ValraVanConfigurationBuilder builder,
        string configurationSection = "DistributedLocks:Redis")
    {
        var section = builder.Configuration.GetSection(configurationSection);
        if (!section.GetChildren().Any())
        {
            throw new InvalidOperationException($"Configuration section '{configurationSection}' not found.");
        }

        var options = new RedisLockOptions();
        section.Bind(options);

        return builder.UseRedisDistributedLocks(opt =>
        {
            // Every bound RedisLockOptions property must appear here or it is lost between binding
            // and registration.
            opt.ConnectionString = options.ConnectionString;
            opt.Database = options.Database;
            opt.KeyPrefix = options.KeyPrefix;
            opt.RetryDelayMs = options.RetryDelayMs;
            opt.ConnectRetry = options.ConnectRetry;
            opt.ConnectTimeout = options.ConnectTimeout;
            opt.SyncTimeout = options.SyncTimeout;
        });
    }

    /// <summary>
    ///     Adds Redis-based distributed lock manager from the default configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisDistributedLocks(
        this ValraVanConfigurationBuilder builder)
    {
        return builder.UseRedisDistributedLocks("DistributedLocks:Redis");
    }

    /// <summary>
    ///     Adds Redis-based rate limiting.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configureOptions">Action to configure options.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisRateLimiting(
        this ValraVanConfigurationBuilder builder,
        Action<RedisRateLimitOptions> configureOptions)
    {
        var options = new RedisRateLimitOptions();
        configureOptions(options);
        options.Validate();

        // Unlike AddRedisRateLimiter, this path always opens its own connection even if a shared
        // multiplexer is registered.
        builder.Services.Configure(configureOptions);
        builder.Services.AddSingleton<IRateLimiter>(sp =>
        {
            var rateLimitOptions = sp.GetRequiredService<IOptions<RedisRateLimitOptions>>().Value;

            return new RedisRateLimiter(
                rateLimitOptions,
                sp.GetService<ILogger<RedisRateLimiter>>());
        });

        return builder;
    }

    /// <summary>
    ///     Adds Redis-based rate limiting from configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configurationSection">The configuration section path.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisRateLimiting(
        this ValraVanConfigurationBuilder builder,
        string configurationSection = "RateLimiting:Redis")
    {
        var section = builder.Configuration.GetSection(configurationSection);
        if (!section.GetChildren().Any())
        {
            throw new InvalidOperationException($"Configuration section '{configurationSection}' not found.");
        }

        var options = new RedisRateLimitOptions();
        section.Bind(options);

        return builder.UseRedisRateLimiting(opt =>
        {
            // Only these fields carry over; the bound Database overrides the constructor default
            // of 3 only when the section sets it.
            opt.ConnectionString = options.ConnectionString;
            opt.Database = options.Database;
            opt.KeyPrefix = options.KeyPrefix;
            opt.ConnectRetry = options.ConnectRetry;
            opt.ConnectTimeout = options.ConnectTimeout;
            opt.SyncTimeout = options.SyncTimeout;
        });
    }

    /// <summary>
    ///     Adds Redis-based rate limiting from the default configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisRateLimiting(
        this ValraVanConfigurationBuilder builder)
    {
        return builder.UseRedisRateLimiting("RateLimiting:Redis");
    }

    /// <summary>
    ///     Adds Redis-based configuration store with custom options.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configureOptions">Option configuration action.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisConfigurationStore(
        this ValraVanConfigurationBuilder builder,
        Action<RedisConfigurationStoreOptions> configureOptions)
    {
        var options = new RedisConfigurationStoreOptions();
        configureOptions(options);
        options.Validate();

        builder.Services.Configure(configureOptions);
        // The reader, writer and observable registrations below resolve this same singleton, so
        // all four share one store instance.
        builder.Services.AddSingleton<IConfigurationStore>(sp =>
        {
            var storeOptions = sp.GetRequiredService<IOptions<RedisConfigurationStoreOptions>>().Value;

            return new RedisConfigurationStore(storeOptions);
        });

        // Register focused interfaces that delegate to IConfigurationStore
        builder.Services.AddSingleton<IConfigurationReader>(sp =>
            sp.GetRequiredService<IConfigurationStore>());
        builder.Services.AddSingleton<IConfigurationWriter>(sp =>
            sp.GetRequiredService<IConfigurationStore>());
        builder.Services.AddSingleton<IConfigurationObservable>(sp =>
            sp.GetRequiredService<IConfigurationStore>());

        return builder;
    }

    /// <summary>
    ///     Adds Redis-based configuration store from configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configurationSection">The configuration section path.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisConfigurationStore(
        this ValraVanConfigurationBuilder builder,
        string configurationSection = "ConfigurationStore:Redis")
    {
        var section = builder.Configuration.GetSection(configurationSection);
        if (!section.GetChildren().Any())
        {
            throw new InvalidOperationException($"Configuration section '{configurationSection}' not found.");
        }

        var options = new RedisConfigurationStoreOptions();
        section.Bind(options);

        return builder.UseRedisConfigurationStore(opt =>
        {
            // A new RedisConfigurationStoreOptions property must be copied here as well, or the
            // section value is dropped.
            opt.ConnectionString = options.ConnectionString;
            opt.Database = options.Database;
            opt.KeyPrefix = options.KeyPrefix;
            opt.DefaultExpiry = options.DefaultExpiry;
            opt.MaxKeyLength = options.MaxKeyLength;
            opt.EnableChangeNotifications = options.EnableChangeNotifications;
            opt.ConnectRetry = options.ConnectRetry;
            opt.ConnectTimeout = options.ConnectTimeout;
            opt.SyncTimeout = options.SyncTimeout;
        });
    }

    /// <summary>
    ///     Adds Redis-based configuration store from the default configuration section.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <returns>The builder for chaining.</returns>
    public static ValraVanConfigurationBuilder UseRedisConfigurationStore(
        this ValraVanConfigurationBuilder builder)
    {
        return builder.UseRedisConfigurationStore("ConfigurationStore:Redis");
    }
}
