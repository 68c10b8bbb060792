using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using ValraVan.Coordination;

namespace ValraVan.Configuration.Redis.Extensions;

/// <summary>
///     Service collection extensions for configuring Redis-based rate limiting.
/// </summary>
public static class RateLimiterServiceExtensions
{
    /// <summary>
    ///     Adds Redis rate limiting to the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configureOptions">Action to configure options.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddRedisRateLimiter(
        this IServiceCollection services,
        Action<RedisRateLimitOptions> configureOptions)
    {
        // Options are built once at registration; a later change to the delegate's inputs does not
        // reach the singleton.
        var options = new RedisRateLimitOptions();
        configureOptions(options);

        services.AddSingleton(options);
        services.AddSingleton<IRateLimiter>(sp =>
        {
            // A multiplexer registered elsewhere in the container is preferred, so this limiter
            // then shares it and never disposes it.
            var connection = sp.GetService<IConnectionMultiplexer>();
            var opts = sp.GetRequiredService<RedisRateLimitOptions>();

            // If we have a shared connection, use it
            if (connection != null)
            {
                return new RedisRateLimiter(connection, opts, sp.GetService<ILogger<RedisRateLimiter>>());
            }

            return new RedisRateLimiter(opts, sp.GetService<ILogger<RedisRateLimiter>>());
        });

        return services;
    }

    /// <summary>
    ///     Adds Redis rate limiting from configuration.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <param name="sectionName">The section name. Default is "Redis".</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddRedisRateLimiter(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName = "Redis")
    {
        var section = configuration.GetSection(sectionName);

        return services.AddRedisRateLimiter(options =>
        {
            // Rate limiting uses its own connection string (or falls back to main Redis connection string)
            if (!string.IsNullOrEmpty(section["ConnectionString"]))
            {
                options.ConnectionString = section["ConnectionString"]!;
            }

            // Rate limiting uses its own database (default 3)
            if (int.TryParse(section["RateLimitDatabase"], out var db))
            {
                options.Database = db;
            }
            else if (int.TryParse(section["Database"], out var dbFallback))
            {
                // Example: main Database 2 with no RateLimitDatabase gives 5; with neither set,
                // the constructor's 3 stays.
                options.Database = dbFallback + 3; // Offset by 3 from main DB
            }

            if (!string.IsNullOrEmpty(section["KeyPrefix"]))
            {
                options.KeyPrefix = section["KeyPrefix"]!;
            }
        });
    }
}
