using System;
using System.Linq;
using ValraVan.Application.Audit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Audit;

/// <summary>
/// Extension methods for configuring audit logging in dependency injection container
/// </summary>
public static class AuditServiceExtensions
{
    /// <summary>
    /// Register audit logging with Redis storage
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configureOptions">Optional action to configure options</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddRedisAuditLogging(
        this IServiceCollection services,
        Action<RedisAuditLoggerOptions>? configureOptions = null)
    {
        var options = new RedisAuditLoggerOptions();
        configureOptions?.Invoke(options);

        // The same options instance is registered as a singleton, and the logger factory below
        // resolves it from the container.
        services.AddSingleton(options);
        // The logger is built lazily on first resolve, so IConnectionMultiplexer and ILogger only
        // need to be registered by then.
        services.AddSingleton<IAuditLogger>(sp =>
        {
            var redis = sp.GetRequiredService<StackExchange.Redis.IConnectionMultiplexer>();
            var opts = sp.GetRequiredService<RedisAuditLoggerOptions>();
            var logger = sp.GetRequiredService<ILogger<RedisAuditLogger>>();
            return new RedisAuditLogger(redis, opts, logger);
        });

        return services;
    }

    /// <summary>
    /// Register audit logging with Redis storage using configuration section
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configuration">Configuration</param>
    /// <param name="sectionName">Configuration section name (default: "AuditLogging")</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddRedisAuditLogging(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName = "AuditLogging")
    {
        var section = configuration.GetSection(sectionName);
        var options = new RedisAuditLoggerOptions();

        // When the section is missing or empty, the options keep their defaults. The values below
        // are also only applied when they exist and parse.
        if (section.GetChildren().Any())
        {
            if (int.TryParse(section["Database"], out var database))
                options.Database = database;

            if (!string.IsNullOrEmpty(section["KeyPrefix"]))
                options.KeyPrefix = section["KeyPrefix"]!;

            // RetentionDays is read as whole days, for example 30 becomes a retention period of 30
            // days.
            if (int.TryParse(section["RetentionDays"], out var days))
                options.RetentionPeriod = TimeSpan.FromDays(days);

            // FlushIntervalMs is read as milliseconds, for example 5000 gives a flush interval of
            // 5 seconds.
            if (int.TryParse(section["FlushIntervalMs"], out var ms))
                options.FlushInterval = TimeSpan.FromMilliseconds(ms);

            if (int.TryParse(section["BatchSize"], out var batch))
                options.BatchSize = batch;
        }

        // This copies the parsed values into a new options instance through the delegate overload,
        // so both paths register the same way.
        return services.AddRedisAuditLogging(c =>
        {
            c.Database = options.Database;
            c.KeyPrefix = options.KeyPrefix;
            c.RetentionPeriod = options.RetentionPeriod;
            c.FlushInterval = options.FlushInterval;
            c.BatchSize = options.BatchSize;
        });
    }
}
